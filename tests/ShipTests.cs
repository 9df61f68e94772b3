// Job J7: the sail plaque on native ships, its designs, the owner's checks and the rules beneath them.
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace ClanholdDecor.Tests;

/// <summary>
/// Tests the plaque that the plugin fits to native ships. The tests cover where it goes and the
/// per-ship sail copies, using it to bake a design onto one ship, refusals of the set-sail RPC,
/// following a design written to the ZDO, and ShipSailSelector's private mesh and texture helpers,
/// reached through reflection. The chosen design and a revision counter live in the ship's ZDO
/// under Key and Revision, and tests read them there. Near moves the local player, so tests save
/// Home first and put the player back in finally, where spawned ships are also destroyed.
/// Engine.Frame advances frames between steps.
/// </summary>
public class ShipTests
{
    /// <summary>
    /// ZDO keys for the chosen design id and its revision counter.
    /// </summary>
    const string Key = "clanhold_sail_design_v1", Revision = "clanhold_sail_revision_v1";
    /// <summary>
    /// Expected hover text: {0} is the label, {1} the current design, {2} the plain-use action and
    /// {3} the alt-use action. The $KEY_ tokens stay as they are.
    /// </summary>
    const string Hover = "{0}: {1}\n[<color=yellow><b>$KEY_Use</b></color>] {2}\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] {3}";

    /// <summary>
    /// Prefabs and spawned ships share this path, so the same helper reads the prefab's sail and
    /// the ship's sail copies.
    /// </summary>
    static Material[] Sails(GameObject ship) => ship.transform.Find("ship/visual/Mast/Sail").GetComponent<Renderer>().sharedMaterials;

    static GameObject Plaque(GameObject ship) => ship.transform.Find("clan_sail_plaque").gameObject;

    /// <summary>
    /// Puts the local player `distance` metres along x from the plaque. The tests treat 2.4 as
    /// within reach and 2.6 as out of reach.
    /// </summary>
    static Player Near(GameObject ship, float distance) => World.LocalPlayer(Plaque(ship).transform.position + Vector3.right * distance);

    /// <summary>
    /// Falls back to the origin when there is no local player yet.
    /// </summary>
    static Vector3 Home => Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;

    // Reads any texture back through a render target, as the game would.
    static Color32[] Pixels(Texture texture)
    {
        // A blit to a temporary render target followed by ReadPixels reads textures that are not
        // CPU-readable, such as the baked sails.
        var target = RenderTexture.GetTemporary(texture.width, texture.height);
        Graphics.Blit(texture, target);
        RenderTexture.active = target;
        var read = new Texture2D(texture.width, texture.height);
        read.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
        // Clears the active target after the read.
        RenderTexture.active = null;
        return read.GetPixels32();
    }

    [Fact]
    public void ShipsGetOnePlaqueAndTheirOwnSailCopies()
    {
        _ = World.Log;
        // A clone of VikingShip under a new name, checked below to get no plaque and to keep the
        // prefab's sail.
        PrefabManager.Instance.CreateClonedPrefab("clan_test_ship", "VikingShip");
        var ships = new[] { "VikingShip", "VikingShip_Ashlands", "clan_test_ship" }.Select(n => StandIn.Spawn(n, new Vector3(50, 0, 0), Quaternion.identity)).ToArray();
        // A renderer with a wood and a sail material: only the sail is copied.
        var wood = new Material(Shader.Find("Standard")) { name = "deck", mainTexture = Texture2D.Filled(4, 4, default) };
        var deck = new GameObject("deck", typeof(MeshRenderer)).GetComponent<MeshRenderer>();
        deck.transform.SetParent(ships[1].transform, false);
        deck.sharedMaterials = new[] { wood, Sails(World.Prefab("VikingShip_Ashlands"))[0] };
        // Two frames let the spawned ships start.
        Engine.Frame(2);
        try
        {
            var places = new[] { new Vector3(-0.26f, 1.38f, -0.13f), new Vector3(-0.20f, 2.6f, -0.45f) };
            for (int i = 0; i < 2; i++)
            {
                var (ship, prefab) = (ships[i], World.Prefab(Utils.GetPrefabName(ships[i])));
                // Calls Ship.Start once more. The Single below then checks that starting again
                // does not add a second plaque.
                AccessTools.Method(typeof(Ship), "Start").Invoke(ship.GetComponent<Ship>(), null);
                var plaque = ship.transform.Cast<Transform>().Single(t => t.name == "clan_sail_plaque");
                // Each native ship type has its own expected local plaque position, and the plaque
                // is on the non-solid piece layer.
                Assert.Equal((places[i], LayerMask.NameToLayer("piece_nonsolid")), (plaque.localPosition, plaque.gameObject.layer));
                // The plaque reuses the skull head's material rather than its own.
                Assert.Same(ship.transform.Find("ship/visual/hull_new/skull_head").GetComponent<Renderer>().sharedMaterial, plaque.GetComponent<Renderer>().sharedMaterial);
                Assert.Same(ship.GetComponent<ShipSailSelector>(), plaque.GetComponent<ShipSailHandle>().Controller);
                Rigidbody body = ship.GetComponent<Rigidbody>(), was = prefab.GetComponent<Rigidbody>();
                // Centre of mass and inertia equal the prefab's, so the plaque does not change the
                // ship's physics.
                Assert.Equal((was.centerOfMass, was.inertiaTensor), (body.centerOfMass, body.inertiaTensor));
                var original = Sails(prefab).Single();
                // Each sail slot holds a new material instance that keeps the prefab's texture.
                Assert.True(Sails(ship).All(m => m != original && m.name == "clan_ship_sail_instance" && m.mainTexture == original.mainTexture));
                // VikingShip's sail is one submesh with _Cull: a front and a back copy.
                Assert.Equal(i == 0 ? new[] { 2f, 1f } : new[] { 0f }, Sails(ship).Select(m => m.GetFloat("_Cull")));
            }
            // The deck keeps its wood material in slot 0, and only slot 1 becomes a sail copy.
            Assert.Equal((wood, "clan_ship_sail_instance"), (deck.sharedMaterials[0], deck.sharedMaterials[1].name));
            // The prefab's own sail material keeps _Cull 0 after the copies are made.
            Assert.Equal(0f, Sails(World.Prefab("VikingShip"))[0].GetFloat("_Cull"));
            // The cloned prefab gets neither a selector nor a plaque, and its renderer keeps the
            // prefab's material itself.
            Assert.Equal((null, null), (ships[2].GetComponent<ShipSailSelector>(), ships[2].transform.Find("clan_sail_plaque")));
            Assert.Same(Sails(World.Prefab("VikingShip"))[0], Sails(ships[2]).Single());
        }
        finally { foreach (var ship in ships) Object.Destroy(ship); }
    }

    [Fact]
    public void UsingThePlaqueBakesTheDesignOntoThatShipAlone()
    {
        var home = Home;
        var tiled = Sails(World.Prefab("VikingShip_Ashlands"))[0];
        // Tiles the Ashlands prefab sail 2 × 2, to check that a baked design resets tiling and
        // that going back to the original restores it. It is reset in finally.
        tiled.mainTextureScale = new Vector2(2, 2);
        var ship = World.Spawn("VikingShip", new Vector3(50, 0, 0));
        var ashlands = World.Spawn("VikingShip_Ashlands", new Vector3(60, 0, 0));
        var original = Sails(World.Prefab("VikingShip"))[0].mainTexture;
        var zdo = ship.GetComponent<ZNetView>().GetZDO();
        try
        {
            var player = Near(ship, 2.4f);
            // Plain use moves to the next design. From no design this gives eldevel_dragon and
            // sets revision 1.
            Assert.True(player.Interact(Plaque(ship), false, false));
            Engine.Frame();
            Assert.Equal(("eldevel_dragon", 1), (zdo.GetString(Key), zdo.GetInt(Revision)));
            // Front and flipped back copies each get their own baked texture.
            Assert.Equal(new[] { "clan_sail_eldevel_dragon", "clan_sail_eldevel_dragon_flipped" }, Sails(ship).Select(m => m.mainTexture.name));
            // A 64-pixel design over the whole UV square: Bake's lower bound, 256 square.
            Color32[] pixels = Pixels(Sails(ship)[0].mainTexture), sail = Pixels(original);
            Assert.Equal(256 * 256, pixels.Length);
            // Output pixel i is at row i/256 and column i%256, and dividing both by 4 finds the
            // 64-wide source pixel. For example, i = 256*8 + 12 maps to 2*64 + 3 = 131. Matching
            // alpha carries the sail's cutout over.
            Assert.True(Enumerable.Range(0, 256 * 256).All(i => pixels[i].a == sail[i / 256 / 4 * 64 + i % 256 / 4].a));
            // Baking touches neither the prefab's texture nor the other ship's sail.
            Assert.Same(original, Sails(World.Prefab("VikingShip"))[0].mainTexture);
            Assert.Same(tiled.mainTexture, Sails(ashlands)[0].mainTexture);
            Assert.Equal(string.Format(Hover, "Sail design", "EldeVel – Dragon Stripes", "Next design", "Previous design"), Plaque(ship).GetComponent<ShipSailHandle>().GetHoverText());
            Localization.instance.SetLanguage("German");
            Assert.Equal(string.Format(Hover, "Segelmotiv", "EldeVel – Drachenstreifen", "Nächstes Motiv", "Vorheriges Motiv"), Plaque(ship).GetComponent<ShipSailHandle>().GetHoverText());
            Localization.instance.SetLanguage("English");
            // Alt-use goes to the previous design. From the first design this returns both sails
            // to the original texture.
            Assert.True(player.Interact(Plaque(ship), false, true));
            Assert.True(Sails(ship).All(m => m.mainTexture == original));

            player = Near(ashlands, 2.4f);
            // On a ship with no design, alt-use selects bear.
            Assert.True(player.Interact(Plaque(ashlands), false, true));
            Engine.Frame();
            var copy = Sails(ashlands)[0];
            // The copy's tiling is reset to scale one and offset zero, although the prefab is
            // tiled 2 × 2.
            Assert.Equal(("clan_sail_bear", Vector2.one, Vector2.zero), (copy.mainTexture.name, copy.mainTextureScale, copy.mainTextureOffset));
            Assert.True(player.Interact(Plaque(ashlands), false, false));
            // Going forward from bear brings back the original texture together with the prefab's
            // 2 × 2 scale.
            Assert.Equal((tiled.mainTexture, new Vector2(2, 2)), (copy.mainTexture, copy.mainTextureScale));
        }
        finally
        {
            // Puts English back even when an assert fails while German is set.
            Localization.instance.SetLanguage("English");
            tiled.mainTextureScale = Vector2.one;
            Object.Destroy(ship); Object.Destroy(ashlands);
            Player.m_localPlayer.transform.position = home;
        }
    }

    [Fact]
    public void OwnerRefusalsAndDesignsStoredElsewhere()
    {
        var home = Home;
        var ship = World.Spawn("VikingShip_Ashlands", new Vector3(80, 0, 0));
        var view = ship.GetComponent<ZNetView>();
        var original = Sails(ship)[0].mainTexture;
        try
        {
            var player = Near(ship, 2.6f);
            int messages = StandIn.Messages.Count;
            // Out of reach, Interact returns false and shows no message.
            Assert.False(player.Interact(Plaque(ship), false, false));
            Assert.Equal(messages, StandIn.Messages.Count);
            long id = player.GetPlayerID();
            // Four refused requests: out of reach, another player's id, an unknown design, and
            // revision 1 while the stored revision is 0.
            foreach (var (who, design, revision, distance) in new[] { (id, "odin", 0, 2.6f), (id + 1, "odin", 0, 2.4f), (id, "nothing", 0, 2.4f), (id, "odin", 1, 2.4f) })
            {
                Near(ship, distance);
                view.InvokeRPC("Clanhold_SetSail", who, design, revision);
                Engine.Frame();
                // Each refusal adds exactly one "$clan_sail_retry" message and leaves the ZDO and
                // the sail unchanged.
                Assert.Equal((++messages, "$clan_sail_retry"), (StandIn.Messages.Count, StandIn.Messages.Last()));
                Assert.Equal(("", 0, original), (view.GetZDO().GetString(Key), view.GetZDO().GetInt(Revision), Sails(ship)[0].mainTexture));
            }
            // Own id, known design and matching revision 0, from the last position of 2.4. The
            // sail changes at once, with no frame and no message.
            view.InvokeRPC("Clanhold_SetSail", id, "odin", 0);
            Assert.Equal((messages, "clan_sail_odin"), (StandIn.Messages.Count, Sails(ship)[0].mainTexture.name));
            // Update follows a design stored by another peer, and shows an unknown one as the original.
            view.GetZDO().Set(Key, "bear");
            Engine.Frame();
            Assert.Equal(("$clan_sail_bear", "clan_sail_bear"), (ship.GetComponent<ShipSailSelector>().CurrentName, Sails(ship)[0].mainTexture.name));
            // A design id that no longer exists shows the vanilla name and the original texture.
            view.GetZDO().Set(Key, "no_such_design");
            Engine.Frame();
            Assert.Equal(("$clan_sail_vanilla", original), (ship.GetComponent<ShipSailSelector>().CurrentName, Sails(ship)[0].mainTexture));
        }
        finally
        {
            Object.Destroy(ship);
            Player.m_localPlayer.transform.position = home;
        }
    }

    [Fact]
    public void ClothMirrorAndCutoutRules()
    {
        var cloth = AccessTools.Method(typeof(ShipSailSelector), "ClothArea");
        var mirrored = AccessTools.Method(typeof(ShipSailSelector), "FrontIsMirrored");
        var measure = AccessTools.Method(typeof(ShipSailSelector), "Measure");
        // Builds a mesh from triangle indices and flat u, v pairs. For example, M(ccw, 0, 0, 1, 0,
        // 0, 1) has three UVs and one triangle.
        Mesh M(int[] triangles, params float[] uv) => new Mesh { uv = Enumerable.Range(0, uv.Length / 2).Select(i => new Vector2(uv[2 * i], uv[2 * i + 1])).ToArray(), triangles = triangles };
        // In UV space, (0,0), (1,0), (0,1) in order 0,1,2 runs counter-clockwise, and 0,2,1 runs
        // clockwise.
        int[] ccw = { 0, 1, 2 }, cw = { 0, 2, 1 };
        var unreadable = M(cw, .1f, .1f, .9f, .1f, .1f, .9f, .9f, .9f);
        // UploadMeshData(true) frees the CPU copy, so the mesh can no longer be read.
        unreadable.UploadMeshData(true);
        // No mesh, unreadable, under four UVs, a span of 0.15, beyond 1.01, below -0.01.
        foreach (var mesh in new[] { null, unreadable, M(ccw, 0, 0, 1, 0, 0, 1), M(ccw, 0, 0, .15f, 0, 0, 1, .15f, 1), M(ccw, 0, 0, 1.5f, 0, 0, 1, 1.5f, 1), M(ccw, 0, -.5f, 1, 0, 0, 1, 1, 1) })
            Assert.Equal(AccessTools.Field(typeof(ShipSailSelector), "DefaultCloth").GetValue(null), cloth.Invoke(null, new object[] { mesh }));
        // A readable mesh with four in-range UVs gives its UV bounds, .1 to .9.
        Assert.Equal(Rect.MinMaxRect(.1f, .1f, .9f, .9f), cloth.Invoke(null, new object[] { M(ccw, .1f, .1f, .9f, .1f, .1f, .9f, .9f, .9f) }));

        // Unreadable, counter-clockwise UVs, clockwise UVs, an index past the UVs.
        Assert.Equal(new[] { true, true, false, true }, new[] { unreadable, M(ccw, 0, 0, 1, 0, 0, 1), M(cw, 0, 0, 1, 0, 0, 1), M(new[] { 0, 1, 5 }, 0, 0, 1, 0, 0, 1) }
            .Select(mesh => (bool)mirrored.Invoke(null, new object[] { mesh })));

        // Opaque from u 0.375 on: the best 84-pixel square starts at x 44 and, of all rows, nearest the middle.
        // Measured over the cloth's right half only, it has no cutout.
        var cut = Texture2D.Filled(64, 64, new Color32(255, 255, 255, 255));
        var pixels = cut.GetPixels32();
        // Alpha is 0 for the first 24 of every 64 columns, and 24/64 is the 0.375 in the comment
        // above.
        for (int i = 0; i < pixels.Length; i++) pixels[i].a = (byte)(i % 64 < 24 ? 0 : 255);
        cut.SetPixels32(pixels);
        // Over the whole cloth the centre is (44 + 84/2) / 128 = 86/128, with a cutout. Over the
        // right half it is that half's middle, .75, with none.
        foreach (var (area, centre, cutout) in new[] { (new Rect(0, 0, 1, 1), new Vector2(86 / 128f, .5f), true), (new Rect(.5f, 0, .5f, 1), new Vector2(.75f, .5f), false) })
        {
            // Measure takes the texture, its scale and offset, and the cloth area. Traverse reads
            // the Centre and Cutout fields of the result.
            var fit = Traverse.Create(measure.Invoke(null, new object[] { cut, Vector2.one, Vector2.zero, area }));
            Assert.Equal((centre, cutout), (fit.Field<Vector2>("Centre").Value, fit.Field<bool>("Cutout").Value));
        }
    }
}
