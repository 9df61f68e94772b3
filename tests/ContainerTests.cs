// Jobs J2, J3 and J4 in use: placed crates and barrels opened, labelled and refused through a local player.
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ClanholdDecor.Tests;

public class ContainerTests
{
    const string Crate = "clan_storage_crate_front", Barrel = "clan_storage_barrel_small";

    /// <summary>
    /// Each test moves the shared local player, then puts it back here, so later tests start where
    /// this one found it.
    /// </summary>
    static Vector3 Home() => Player.m_localPlayer ? Player.m_localPlayer.transform.position : default;

    static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-4f) =>
        Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");

    static bool Under(Transform part, Transform root)
    {
        // The part itself counts, so Under(root, root) is true. A null part ends the walk with
        // false.
        for (; part; part = part.parent) if (part == root) return true;
        return false;
    }

    // The piece's own references point into the instance, and its label shows the stored text.
    static LabelledContainer Parts(GameObject piece, out ContainerOpening opening, out Container container)
    {
        opening = piece.GetComponent<ContainerOpening>();
        container = piece.GetComponent<Container>();
        var labelled = piece.GetComponentInChildren<LabelledContainer>();
        // The container and the opening must hold the same flag object, or opening the container
        // would not move anything.
        Assert.Same(container.m_open, opening.OpenFlag);
        // Each referenced transform must sit inside the spawned instance, not in the prefab or in
        // another copy.
        foreach (var part in new[] { container.m_open.transform, opening.Moving, labelled.transform, labelled.Label.transform })
            Assert.True(Under(part, piece.transform), part.name);
        return labelled;
    }

    // Alternate use, something in between, then the text into the prompt: the message the player got, or null.
    static string Edit(Player player, LabelledContainer labelled, string text, Action between = null)
    {
        // The third argument asks for the alternate use, which opens the label prompt.
        Assert.True(player.Interact(labelled.gameObject, false, true));
        between?.Invoke();
        // Only messages that arrive after this count is taken are returned. If several arrive, the
        // last one wins.
        int seen = StandIn.Messages.Count;
        StandIn.EnterText(text);
        return StandIn.Messages.Count > seen ? StandIn.Messages[^1] : null;
    }

    [Fact]
    public void CrateOpensWithDrawerAndLabelAndClosesBack()
    {
        var home = Home();
        var crate = World.Spawn(Crate, new Vector3(10, 0, 0));
        // The quarter turn puts the crate's local axes off the world axes, so the drawer's move is
        // checked in crate space and not in world space.
        crate.transform.rotation = Quaternion.Euler(0, 90, 0);
        var player = World.LocalPlayer(new Vector3(10, 0, 2));
        var labelled = Parts(crate, out var opening, out var container);
        Transform drawer = opening.Moving, canvas = labelled.Label.GetComponentInParent<Canvas>(true).transform;
        Assert.Equal("moving_drawer", drawer.name);
        // The closed drawer is kept in crate space, so the offset at 335 is measured along the
        // crate's own axes.
        Vector3 closed = crate.transform.InverseTransformPoint(drawer.position), drawerAt = drawer.position, canvasAt = canvas.position;

        Assert.True(player.Interact(labelled.gameObject, false, false));
        Assert.True(container.m_open.activeSelf);
        Engine.Frame();
        Near(new Vector3(0, 0, .36f), crate.transform.InverseTransformPoint(drawer.position) - closed);
        // The canvas must move by the same world displacement as the drawer, so the label rides
        // along with it.
        Near(drawer.position - drawerAt, canvas.position - canvasAt);

        container.SetInUse(false);
        Engine.Frame();
        Near(drawerAt, drawer.position);
        Near(canvasAt, canvas.position);
        Object.Destroy(crate);
        player.transform.position = home;
    }

    [Fact]
    public void CrateLabelIsStoredWithRevisionAndShownAfterThePoll()
    {
        var home = Home();
        var crate = World.Spawn(Crate, new Vector3(20, 0, 0));
        var player = World.LocalPlayer(new Vector3(20, 0, 3));
        var labelled = Parts(crate, out _, out _);
        var zdo = crate.GetComponent<ZNetView>().GetZDO();
        // An empty label shows "...".
        Assert.Equal("...", labelled.Label.text);

        // A null result means the save raised no message. The prompt topic is checked while the
        // prompt is still open.
        Assert.Null(Edit(player, labelled, "<color=red>Ore</color>", () => Assert.Equal("$clanhold_label_prompt", TextInput.instance.m_topic)));
        Assert.Equal(1, zdo.GetInt("clanhold_label_revision_v1"));
        Assert.Equal("<color=red>Ore</color>", zdo.GetString("clanhold_label_v1"));
        // The label text only changes at a poll, which five frames reach here.
        Engine.Frame(5);
        Assert.Equal("<color=red>Ore</color>", labelled.Label.text);
        // Surrounding spaces are trimmed before storing, and each successful save raises the
        // revision by one.
        Assert.Null(Edit(player, labelled, " Wood "));
        Assert.Equal(2, zdo.GetInt("clanhold_label_revision_v1"));
        Assert.Equal("Wood", labelled.GetText());
        // A save arriving from another peer reaches the label at the next poll.
        zdo.Set("clanhold_label_v1", "Iron");
        Engine.Frame(5);
        Assert.Equal("Iron", labelled.Label.text);
        Object.Destroy(crate);
        player.transform.position = home;
    }

    // Every visible glyph's vertices lie on the barrel surface, lifted by GlyphLift, and off the flat rect.
    static void AssertBent(TextMeshProUGUI label)
    {
        var curve = label.GetComponent<CurvedBarrelLabel>();
        // An unbent label of the same size and text gives the flat glyph corners to compare
        // against.
        var flat = new GameObject("flat", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        flat.rectTransform.sizeDelta = label.rectTransform.sizeDelta;
        flat.text = label.text;
        Vector3 origin = curve.BasisOrigin.position, x = curve.BasisX.position - origin, y = curve.BasisY.position - origin, z = curve.BasisZ.position - origin;
        var info = label.textInfo;
        int bent = 0;
        for (int i = 0; i < info.characterCount; i++)
        {
            var glyph = info.characterInfo[i];
            if (!glyph.isVisible) continue;
            var corners = flat.textInfo.meshInfo[0].vertices.Skip(glyph.vertexIndex).Take(4).ToArray();
            // The lift is computed once per glyph from its corner extents, so all four corners of
            // a glyph share one lift.
            var lift = BarrelLabelSurface.GlyphLift(corners.Min(c => c.x * .01), corners.Max(c => c.x * .01),
                corners.Min(c => .57 + c.y * .01), corners.Max(c => .57 + c.y * .01));
            for (int k = 0; k < 4; k++)
            {
                var s = BarrelLabelSurface.Sample(corners[k].x * .01, .57 + corners[k].y * .01, lift);
                var actual = label.transform.TransformPoint(info.meshInfo[glyph.materialReferenceIndex].vertices[glyph.vertexIndex + k]);
                // The surface point's X, Y and Z are mapped through the world positions of the
                // basis transforms.
                Near(origin + x * (float)s.X + y * (float)s.Y + z * (float)s.Z, actual);
                // Each corner must lie more than .005 from its flat position, which proves the
                // text was actually bent.
                Assert.True(Vector3.Distance(actual, label.transform.TransformPoint(corners[k])) > .005f);
                bent++;
            }
        }
        // This keeps the check from passing on text that has no visible glyph.
        Assert.True(bent > 0);
        Object.Destroy(flat.gameObject);
    }

    [Fact]
    public void BarrelOpensItsLidAndBendsEveryLabelText()
    {
        var home = Home();
        var barrel = World.Spawn(Barrel, new Vector3(30, 0, 0));
        // A rotation of -60 degrees makes the lid's offset and tilt testable only in barrel space.
        barrel.transform.rotation = Quaternion.Euler(0, -60, 0);
        var player = World.LocalPlayer(new Vector3(30, 0, 2));
        var labelled = Parts(barrel, out var opening, out var container);
        var curve = labelled.Label.GetComponent<CurvedBarrelLabel>();
        foreach (var axis in new[] { curve.BasisOrigin, curve.BasisX, curve.BasisY, curve.BasisZ })
            Assert.True(Under(axis, barrel.transform), axis.name);
        var lid = opening.Moving;
        Assert.Equal("moving_lid", lid.name);
        Vector3 closed = barrel.transform.InverseTransformPoint(lid.position), lidAt = lid.position;
        var closedTurn = Quaternion.Inverse(barrel.transform.rotation) * lid.rotation;

        Assert.True(player.Interact(labelled.gameObject, false, false));
        Engine.Frame();
        Near(new Vector3(0, .16f, -.26f), barrel.transform.InverseTransformPoint(lid.position) - closed);
        // Comparing the forward and up axes rather than the quaternions avoids q and -q failing to
        // match. Two axes fix the rotation completely.
        var turn = Quaternion.Inverse(barrel.transform.rotation) * lid.rotation;
        var tilted = Quaternion.Euler(-18, 0, 0) * closedTurn;
        Near(tilted * Vector3.forward, turn * Vector3.forward);
        Near(tilted * Vector3.up, turn * Vector3.up);
        container.SetInUse(false);
        Engine.Frame();
        Near(lidAt, lid.position);

        AssertBent(labelled.Label);
        Assert.Null(Edit(player, labelled, "<color=red>Ore</color>", () => Assert.Equal("$clanhold_barrel_label_prompt", TextInput.instance.m_topic)));
        Assert.Equal("<color=red>Ore</color>", labelled.Label.text);
        AssertBent(labelled.Label);
        Assert.Null(Edit(player, labelled, "Mead and Ale"));
        Engine.Frame(5);
        AssertBent(labelled.Label);
        Object.Destroy(barrel);
        player.transform.position = home;
    }

    [Fact]
    public void EditsAreRefusedForTextReachRevisionAndWardsAndStoredWithAccess()
    {
        var home = Home();
        var at = new Vector3(40, 0, 0);
        var crate = World.Spawn(Crate, at);
        var player = World.LocalPlayer(at + new Vector3(0, 0, 6.4f));
        var labelled = Parts(crate, out _, out _);
        var view = crate.GetComponent<ZNetView>();
        int Revision() => view.GetZDO().GetInt("clanhold_label_revision_v1");

        // These cover over 32 characters, a newline and a tag that is not a colour. None of them
        // may raise the revision.
        foreach (var bad in new[] { new string('a', 33), "Ore\nIron", "<b>Ore</b>" })
            Assert.Equal("$clanhold_label_invalid", Edit(player, labelled, bad));
        Assert.Equal(0, Revision());
        // A failure here must not leave a ward over the other tests' pieces.
        PrivateArea ward = World.Spawn("guard_stone", at).GetComponent<PrivateArea>(), permitting = null;
        try
        {
            // The ward starts disabled, so the prompt opens, and it is switched on before the text
            // is sent.
            ward.SetEnabled(false);
            Assert.Equal("$clanhold_label_rejected", Edit(player, labelled, "Ore", () => ward.SetEnabled(true)));
            // Under an active ward the prompt no longer opens at all, so no receiver is set.
            Assert.False(player.Interact(labelled.gameObject, false, true));
            Assert.Null(TextInput.instance.m_receiver);
            // The owner asks for permission on any covering ward, whichever comes first.
            permitting = World.Spawn("guard_stone", at).GetComponent<PrivateArea>();
            // A second ward that permits the player lets the edit through even though the first
            // ward does not.
            permitting.AddPermitted(player.GetPlayerID());
            Assert.Null(Edit(player, labelled, "Ore"));
            Assert.Equal(1, Revision());
        }
        finally
        {
            Object.Destroy(ward.gameObject);
            if (permitting) Object.Destroy(permitting.gameObject);
        }

        // Another peer's save moves the revision on while the prompt is open.
        Assert.Equal("$clanhold_label_rejected", Edit(player, labelled, "Iron",
            () => view.InvokeRPC("Clanhold_SetLabelV1", player.GetPlayerID(), "Wood", 1)));
        Assert.Equal("$clanhold_label_rejected", Edit(player, labelled, "Iron", () => player.transform.position = at + new Vector3(0, 0, 6.6f)));
        // The owner checks that the sending peer owns the claimed player, and the text itself.
        player.transform.position = at;
        var playerZdo = player.GetComponent<ZNetView>().GetZDO();
        long mine = playerZdo.GetOwner();
        // The first case claims a player the sender does not own. The second is the rightful owner
        // sending a bold tag. Both must give exactly one rejection.
        foreach (var (owner, text) in new[] { (mine + 1, "Iron"), (mine, "<b>Iron</b>") })
        {
            playerZdo.SetOwner(owner);
            int seen = StandIn.Messages.Count;
            view.InvokeRPC("Clanhold_SetLabelV1", player.GetPlayerID(), text, 2);
            // Ownership is restored before the assertion, so a failed check does not leave the
            // player owned by another peer.
            playerZdo.SetOwner(mine);
            Assert.Equal("$clanhold_label_rejected", StandIn.Messages.Skip(seen).Single());
        }
        // Neither forged call changed the revision or the text.
        Assert.Equal(2, Revision());
        Assert.Equal("Wood", labelled.GetText());
        Assert.Null(Edit(player, labelled, "Iron"));
        Assert.Equal(3, Revision());
        Object.Destroy(crate);
        player.transform.position = home;
    }

    [Fact]
    public void HoverTextIsTheContainersPlusTheEditHint()
    {
        foreach (var (prefab, name) in new[] { (Crate, "Clan storage crate"), (Barrel, "Clan storage barrel") })
        {
            var piece = World.Spawn(prefab, new Vector3(50, 0, 0));
            var labelled = piece.GetComponentInChildren<LabelledContainer>();
            Assert.Equal(name, labelled.GetHoverName());
            // The container's own hover text comes first, and the edit hint is added on a new
            // line.
            Assert.Equal(piece.GetComponent<Container>().GetHoverText() + "\n[<color=yellow>$KEY_AltPlace + $KEY_Use</color>] Edit label", labelled.GetHoverText());
            Assert.StartsWith(name + "\n", labelled.GetHoverText());
            Object.Destroy(piece);
        }
    }

    [Fact]
    public void LabelRulesAllowColourMarkupAroundAtMost32TextElements()
    {
        string Ok(string text) { Assert.True(LabelRules.TryNormalize(text, out var value), text); return value; }
        void No(string text) => Assert.False(LabelRules.TryNormalize(text, out _), text);
        string Times(string text, int count) => string.Concat(Enumerable.Repeat(text, count));

        // Visible length by text element after composition; tags do not count; the markup is kept, trimmed.
        Assert.Equal(Times("\u00e9", 32), Ok(Times("e\u0301", 32)));
        // A thumbs-up with a skin-tone modifier is one text element, so 32 pass and 33 fail.
        Ok(Times("\U0001F44D\U0001F3FD", 32));
        No(Times("\U0001F44D\U0001F3FD", 33));
        // The spaces outside the markup are trimmed, and the tags do not count towards the 32.
        Assert.Equal("<color=red>" + Times("a", 32) + "</color>", Ok(" <color=red>" + Times("a", 32) + "</color>  "));
        No(Times("a", 33));
        // Colour tags with a listed name or 6 or 8 hex digits, and nothing else.
        foreach (var text in new[] { "<color=red>a", "<COLOR=\"Yellow\">a</color>", "<#00ff00>a</color>", "<color=#0000FF80>a" })
            Ok(text);
        // Refused here: an unlisted name, 3 hex digits, an unclosed quote, a tag that is not a
        // colour, a closing tag with nothing open, a stray ">" and an unterminated tag.
        foreach (var text in new[] { "<color=pink>a", "<color=#fff>a", "<color=\"red>a", "<b>a</b>", "<size=9>a", "a</color>", "a>b", "<color=red a" })
            No(text);
        // Nesting stops at 8.
        Ok(Times("<color=red>", 8) + "a" + Times("</color>", 8));
        No(Times("<color=red>", 9) + "a");
        // Control, format and separator characters and lone surrogates.
        foreach (var text in new[] { "a\nb", "a\tb", "a\u0007", "a\u200Bb", "a\u202Eb", "a\u2028b", "a\uD800b" })
            No(text);
        // The transport limit counts the raw input.
        Assert.Equal("Ore", Ok(new string(' ', 253) + "Ore"));
        No(new string(' ', 254) + "Ore");
        No(null);
    }
}
