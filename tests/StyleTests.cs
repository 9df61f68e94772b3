// J8 shield styles, J9 linen cape styles, J10 style picker list.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using MagicaCloth2;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace ClanholdDecor.Tests;

/// <summary>
/// Checks shield and linen cape styles. Each item gets 21 design variants after its native ones.
/// Attached gear is painted only for those indices, the variant dialog lists them in a scroll view
/// with tooltips, CapeLayout remaps the cape's UVs, and ShieldStyleRegistry checks layouts and
/// reads textures. Variant first + k paints Designs[k], where first is the item's count of native
/// variants. Bundle is loaded once for the whole class and used to compare motif pixels. Each test
/// destroys what it attaches, and changes to static registry fields are undone in finally.
/// </summary>
public class StyleTests
{
    /// <summary>
    /// Design ids in variant order: index k is variant first + k.
    /// </summary>
    static readonly string[] Designs = ShieldStyleRegistry.Designs;
    static readonly AssetBundle Bundle = AssetBundle.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "clanhold_windows"));

    static VisEquipment Equipment() => World.LocalPlayer(Vector3.zero).GetComponent<VisEquipment>();
    static ItemDrop.ItemData.SharedData Shared(string item) => World.Prefab(item).GetComponent<ItemDrop>().m_itemData.m_shared;

    [Fact]
    public void ShieldVariantsPaintTheEquippedShield()
    {
        var vis = Equipment();
        // first is the number of native variants: 7 for both round shields and 3 for the tower
        // shield.
        foreach (var (item, first, shape) in new[] { ("ShieldWood", 7, "round"), ("ShieldBanded", 7, "round"), ("ShieldWoodTower", 3, "tower") })
        {
            // Variants and icons both grow by the 21 designs.
            Assert.Equal((first + 21, first + 21), (Shared(item).m_variants, Shared(item).m_icons.Length));
            var originals = World.Prefab(item).transform.Find("attach").GetComponent<Renderer>().sharedMaterials;
            // first + 3 should paint Designs[3]. Variant 1 is native and must keep the prefab's
            // materials.
            var custom = vis.AttachItem(item.GetStableHashCode(), first + 3, vis.m_leftHand);
            var native = vis.AttachItem(item.GetStableHashCode(), 1, vis.m_leftHand);
            try
            {
                var painted = custom.GetComponent<Renderer>().sharedMaterial;
                // _Style 1 turns the style texture on in the painted material.
                Assert.Equal(($"clan_shield_{Designs[3]}", 1f), (painted.name, painted.GetFloat("_Style")));
                var style = (Texture2D)painted.GetTexture("_StyleTex");
                Assert.True(style.isReadable);
                var motif = (Color32)ShieldStyleRegistry.Read(Bundle.LoadAsset<Texture2D>($"assets/textures/shields/{shape}/{Designs[3]}.png")).GetPixel(0, 0);
                // Read gives a readable copy, so motif and background pixels can be sampled from
                // textures that may not be readable.
                var back = (Color32)ShieldStyleRegistry.Read((Texture2D)originals[0].GetTexture("_StyleTex")).GetPixel(0, 0);
                // The motif fills the second cell of the bottom row of a 4 × 4 grid. On a 256
                // square, w = h = 64 and the motif covers x 64–127 and y 0–63.
                int w = style.width / 4, h = style.height / 4;
                Assert.Equal(motif, (Color32)style.GetPixel(w, 0));
                Assert.Equal(motif, (Color32)style.GetPixel(2 * w - 1, h - 1));
                // The pixels just left of, right of and above the cell keep the original style
                // texture.
                foreach (var (x, y) in new[] { (w - 1, 0), (2 * w, 0), (w, h) }) Assert.Equal(back, (Color32)style.GetPixel(x, y));
                Assert.Equal(originals, native.GetComponent<Renderer>().sharedMaterials);
            }
            finally { Object.Destroy(custom); Object.Destroy(native); }
        }
    }

    [Fact]
    public void CapeVariantsPaintTheCapeAndLendTheCentredMesh()
    {
        var first = CapeStyleRegistry.First;
        // The cape has 4 native variants, so 4 + 21 = 25 variants and icons.
        Assert.Equal((4, 25, 25), (first, Shared("CapeLinen").m_variants, Shared("CapeLinen").m_icons.Length));
        var prefab = World.Prefab("CapeLinen").GetComponentInChildren<SkinnedMeshRenderer>(true);
        var mesh = prefab.sharedMesh;
        var originals = prefab.sharedMaterials;
        // The prefab's cloth render setup data, checked later to still point at the prefab's mesh.
        var cloth = prefab.GetComponent<MagicaCloth>().GetSerializeData2().preBuildData.uniquePreBuildData.renderSetupDataList[0];
        var vis = Equipment();
        var custom = vis.AttachArmor("CapeLinen".GetStableHashCode(), first + 2);
        var native = vis.AttachArmor("CapeLinen".GetStableHashCode(), 1);
        try
        {
            // first + 2 should paint Designs[2] on every material of the worn cape.
            var worn = custom.Single().GetComponentInChildren<SkinnedMeshRenderer>();
            Assert.All(worn.sharedMaterials, m => Assert.Equal(($"clan_cape_{Designs[2]}", 1f), (m.name, m.GetFloat("_Style"))));
            Assert.Equal("clan_cape_linen_centred", worn.sharedMesh.name);
            // The worn cape uses a centred mesh of its own, and its MagicaCloth data points at
            // that same mesh.
            Assert.Same(worn.sharedMesh, worn.GetComponent<MagicaCloth>().GetSerializeData2().preBuildData.uniquePreBuildData.renderSetupDataList[0].originalMesh);
            Assert.Same(mesh, prefab.sharedMesh);
            // Neither the prefab's renderer nor its cloth data picks up the centred mesh.
            Assert.Same(mesh, cloth.originalMesh);
            var plain = native.Single().GetComponentInChildren<SkinnedMeshRenderer>();
            Assert.Equal(originals, plain.sharedMaterials);
            Assert.Same(mesh, plain.sharedMesh);
        }
        finally { custom.Concat(native).ToList().ForEach(g => Object.Destroy(g)); }
    }

    [Fact]
    public void CapeDialogScrollsAndRevealsTheSelectedRow()
    {
        var first = CapeStyleRegistry.First;
        // Another item with 3 variants, used to check that the dialog is left as the game made it.
        var other = new ItemDrop.ItemData { m_shared = { m_variants = 3, m_icons = new Sprite[3] } };
        var dialog = StandIn.OpenVariantDialog(World.Prefab("CapeLinen").GetComponent<ItemDrop>().m_itemData);
        var plain = StandIn.OpenVariantDialog(other);
        try
        {
            var root = dialog.m_listRoot;
            var scroll = root.parent.GetComponent<ScrollRect>();
            // The list scrolls only vertically, and the list root is the scroll content.
            Assert.True(scroll.vertical && !scroll.horizontal && scroll.content == root);
            var elements = root.Cast<Transform>().ToArray();
            Assert.Equal(first + 21, elements.Length);
            for (var i = 0; i < elements.Length; i++)
            {
                var focus = elements[i].GetComponent<ShieldVariantFocus>();
                Assert.True(focus.Owner && focus.Index == i);
                // Native rows have no tooltip. Design rows use the sails' "$clan_sail_" key for
                // their design.
                Assert.Equal(i < first ? "" : $"$clan_sail_{Designs[i - first]}", elements[i].GetComponent<UITooltip>().m_text);
            }
            EventSystem.current.SetSelectedGameObject(elements[^1].gameObject);
            var top = -((RectTransform)elements[^1]).anchoredPosition.y;
            // Selecting the last row scrolls until that row's top lies between one spacing below
            // the viewport's bottom and the top.
            Assert.InRange(root.anchoredPosition.y, top + dialog.m_spacing - scroll.viewport.rect.height, top);

            // Another item's dialog is as the game made it, also when the dialog showed the cape before.
            string Look(VariantDialog d) => $"{d.m_listRoot.parent == d.transform} {d.m_listRoot.anchorMin} {d.m_listRoot.anchorMax} {d.m_listRoot.pivot} " +
                $"{d.m_listRoot.anchoredPosition} {d.GetComponentsInChildren<ShieldVariantFocus>(true).Length} {d.GetComponentsInChildren<ScrollRect>(true).Length}";
            // Reusing the cape dialog for another item must give the same layout as a dialog that
            // never showed the cape.
            dialog.Setup(other);
            Assert.Equal(Look(plain), Look(dialog));
            // A plain dialog has the list root directly under the dialog and no focus or scroll
            // components.
            Assert.Matches("^True .* 0 0$", Look(plain));
        }
        finally { Object.Destroy(dialog.gameObject); Object.Destroy(plain.gameObject); }
    }

    [Fact]
    public void CapeLayoutCentresTheClothAndMapsTheArt()
    {
        // A 5 x 4 grid, x -0.5..0.5 with the seam at x 0, both halves on the u left of the seam, and one collar vertex.
        float[] x = new float[21], u = new float[21], v = new float[21];
        var t = new List<int>();
        for (var i = 0; i < 20; i++)
        {
            // Columns sit at x −.5, −.25, 0, .25, .5, and u = .5 − |x|/2 maps both halves to
            // .25–.5. Rows sit at v 0, 1/3, 2/3, 1.
            x[i] = i % 5 * .25f - .5f; u[i] = .5f - Math.Abs(x[i]) * .5f; v[i] = i / 5 / 3f;
            // Two triangles per cell over 4 columns and 3 rows of cells.
            if (i % 5 < 4 && i < 15) t.AddRange(new[] { i, i + 5, i + 1, i + 1, i + 5, i + 6 });
        }
        (x[20], u[20], v[20]) = (.05f, .9f, .5f);
        var tri = t.ToArray();
        var layout = CapeLayout.Centre(x, u, v, tri, .3f, .001f);
        // Expected u is .5 − .94x. For example, x −.5 gives .97 and x .25 gives .265, so the
        // layout runs from .97 to .03 across the cloth.
        float[] across = { .97f, .735f, .5f, .265f, .03f };
        for (var i = 0; i < 20; i++)
        {
            Assert.Equal(across[i % 5], layout[i * 2], 4);
            // v is squeezed into .05 + .94v.
            Assert.Equal(.05f + v[i] * .94f, layout[i * 2 + 1], 4);
        }
        // The collar vertex is in no triangle and gets (.5, .0225).
        Assert.Equal(new[] { .5f, .0225f }, layout[40..]);
        // With −.3 instead of .3, vertex 4 (x .5) gets .97 instead of .03, so the sign of this
        // argument reverses the direction.
        Assert.Equal(.97f, CapeLayout.Centre(x, u, v, tri, -.3f, .001f)[8], 4);
        // Cloth that widens toward the hem still stretches each row out to its own edge.
        var wide = CapeLayout.Centre(x, u.Select((a, i) => .5f - (.5f - a) * (2 - v[i])).ToArray(), v, tri, .3f, .001f);
        // The first 42 entries are all 21 vertices' u and v, so the widened cloth gives exactly
        // the same layout.
        for (var i = 0; i < 42; i++) Assert.Equal(layout[i], wide[i], 4);
        // Each of these throws: u shorter than x, a triangle list one index short, .0005 as the
        // argument where .3 was, x shifted .1 to one side, and v stretched by 1.1.
        Assert.Throws<Exception>(() => CapeLayout.Centre(x, u[..20], v, tri, .3f, .001f));
        Assert.Throws<Exception>(() => CapeLayout.Centre(x, u, v, tri[..^1], .3f, .001f));
        Assert.Throws<Exception>(() => CapeLayout.Centre(x, u, v, tri, .0005f, .001f));
        Assert.Throws<Exception>(() => CapeLayout.Centre(x.Select(a => a + .1f).ToArray(), u, v, tri, .3f, .001f));
        Assert.Throws<Exception>(() => CapeLayout.Centre(x, u, v.Select(a => a * 1.1f).ToArray(), tri, .3f, .001f));

        // ArtU maps .03 to 0 and .97 to 1, and stays at 0 and 1 beyond those points.
        foreach (var (tile, art) in new[] { (.03f, 0f), (.5f, .5f), (.97f, 1f), (0f, 0f), (1f, 1f) }) Assert.Equal(art, CapeLayout.ArtU(tile), 4);
        // Below the plain band there is no art; beyond the art's height it mirrors, at both ends.
        foreach (var (tile, art) in new[] { (.04f, -1f), (.17f, 0f), (.5f, .5f), (.83f, 1f), (1.16f, .5f), (.05f, .12f / .66f) })
            Assert.Equal(art, CapeLayout.ArtV(tile), 4);
    }

    [Fact]
    public void StyleSetupMapsVariantIndices()
    {
        var vis = Equipment();
        var cape = vis.AttachArmor("CapeLinen".GetStableHashCode(), 0).Single();
        var shield = vis.AttachItem("ShieldWood".GetStableHashCode(), 0, vis.m_leftHand);
        try
        {
            foreach (var (go, first, name) in new[] { (cape, CapeStyleRegistry.First, "clan_cape_"), (shield, 7, "clan_shield_") })
            {
                var style = go.GetComponentInChildren<ItemStyle>();
                var renderer = style.GetComponent<Renderer>();
                var original = renderer.sharedMaterial;
                // Native keeps its index, a design passes 1, past the designs or negative passes 0; only designs are painted.
                foreach (var (variant, passed, painted) in new[] { (first - 1, first - 1, false), (first + 20, 1, true), (first + 21, 0, false), (-1, 0, false) })
                {
                    style.Setup(variant);
                    // Only the design case swaps in a painted material. Every other case keeps the
                    // renderer's material and changes only _Style.
                    Assert.Equal(painted ? name + Designs[20] : original.name, renderer.sharedMaterial.name);
                    Assert.Equal(passed, renderer.sharedMaterial.GetFloat("_Style"));
                }
            }
        }
        finally { Object.Destroy(cape); Object.Destroy(shield); }
    }

    [Fact]
    public void RegisterRefusesAnUnexpectedLayoutAndLeavesTheItemsUnchanged()
    {
        // Register runs once a process and checks inline: rerun it on its shield list pointed at clones of our own,
        // a good one twice, then one with fewer icons than variants. (The cape's name is a constant: not rerun.)
        var (good, bad) = (Object.Instantiate(World.Prefab("ShieldWoodTower"), Engine.PrefabRoot), Object.Instantiate(World.Prefab("ShieldWoodTower"), Engine.PrefabRoot));
        (good.name, bad.name) = ("clan_test_good", "clan_test_bad");
        var data = good.GetComponent<ItemDrop>().m_itemData.m_shared = new() { m_variants = 3, m_icons = new Sprite[3] };
        var icons = data.m_icons;
        bad.GetComponent<ItemDrop>().m_itemData.m_shared = new() { m_variants = 3, m_icons = new Sprite[2] };
        // Register finds items among ZNetScene's prefabs, so the clones are added there.
        ZNetScene.instance.m_prefabs.AddRange(new[] { good, bad });
        // Items is edited in place and copied back in finally, together with the saved sources and
        // log fields.
        var items = (ValueTuple<string, bool>[])AccessTools.Field(typeof(ShieldStyleRegistry), "Items").GetValue(null);
        var kept = (ValueTuple<string, bool>[])items.Clone();
        var shield = Traverse.Create(typeof(ShieldStyleRegistry));
        var saved = (shield.Field("sources").GetValue(), shield.Field("log").GetValue());
        try
        {
            // Listing good twice checks that a repeated entry yields one ShieldStyleVisual, as
            // asserted below.
            items[0] = items[1] = ("clan_test_good", false);
            items[2] = ("clan_test_bad", true);
            // Clears the registered flag so that Register runs again.
            shield.Field("registered").SetValue(false);
            ShieldStyleRegistry.Register(Bundle, new ManualLogSource("StyleTests"));
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("Shield styles unavailable: System.Exception: Unexpected original variant/icon layout of clan_test_bad"));
            // After the refusal, good keeps its 3 variants and the same icon array instance.
            Assert.Equal((3, icons), (data.m_variants, data.m_icons));
            Assert.Single(good.GetComponentsInChildren<ShieldStyleVisual>(true));
        }
        finally
        {
            kept.CopyTo(items, 0);
            shield.Field("sources").SetValue(saved.Item1);
            shield.Field("log").SetValue(saved.Item2);
            // DestroyImmediate removes the clones at once rather than at the end of the frame.
            foreach (var clone in new[] { good, bad }) { ZNetScene.instance.m_prefabs.Remove(clone); Object.DestroyImmediate(clone); }
        }
    }

    [Fact]
    public void ReadCopiesAnUnreadableTexture()
    {
        // Six different pixels, so a swapped or misplaced pixel would fail the compare.
        var pixels = Enumerable.Range(0, 6).Select(i => new Color32((byte)(40 * i), (byte)(255 - i), 7, (byte)(200 + i))).ToArray();
        var source = new Texture2D(3, 2) { name = "art" };
        source.SetPixels32(pixels);
        // Apply with makeNoLongerReadable true frees the CPU copy, so Read must go through the
        // GPU.
        source.Apply(false, true);
        var (previous, active) = (RenderTexture.active, RenderTexture.GetTemporary(1, 1));
        // A temporary target is made active so the test can check that Read leaves it active.
        RenderTexture.active = active;
        try
        {
            var copy = ShieldStyleRegistry.Read(source);
            Assert.Equal((true, 3, 2), (copy.isReadable, copy.width, copy.height));
            Assert.Equal(pixels, copy.GetPixels32());
            Assert.Same(active, RenderTexture.active);
        }
        finally { RenderTexture.active = previous; }
    }
}
