/*
 * Adds painted designs, shared with the shield registry, as extra style variants of the linen
 * cape. Register checks the prefab, loads one motif per design, builds a copy of the cape mesh
 * with recentred UVs, appends generated icons after the native ones and installs the Harmony
 * patches. While a custom variant is being attached, the centred mesh is lent to the renderer and
 * to the cloth bindings, and the original mesh is restored afterwards. The ItemStyle.Setup prefix
 * has CapeStyleVisual swap in painted materials, whose style texture is a cached atlas built from
 * the motif. Every patch checks Ready, which is set only when Register finishes without error.
 */
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using MagicaCloth2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ClanholdDecor;

internal static class CapeStyleRegistry
{
    internal const string Item = "CapeLinen";
    internal static string[] Designs => ShieldStyleRegistry.Designs;
    /// <summary>
    /// Index of the first added variant, equal to the native variant count, so custom variants run
    /// from First to First + Designs.Length - 1.
    /// </summary>
    internal static int First { get; private set; }
    internal static bool Ready { get; private set; }
    private static bool Headless => ShieldStyleRegistry.Headless;
    /// <summary>
    /// Size of the painted tile inside the 1024x2048 atlas; the rest of the atlas stays background
    /// colour.
    /// </summary>
    private const int TileW = 256, TileH = 512;
    /// <summary>
    /// Keyed by source material instance id and design index, so each native material gets at most
    /// one painted copy per design.
    /// </summary>
    private static readonly Dictionary<string, Material> Painted = new();
    private static readonly Dictionary<int, Texture2D> Atlases = new();
    private static Texture2D[] sources;
    private static Sprite[] icons;
    private static SkinnedMeshRenderer renderer;
    private static Mesh original, centred;
    /// <summary>
    /// Cloth render-setup entries built from the cape mesh; Lend rewrites them together with the
    /// renderer so cloth and skin use the same mesh.
    /// </summary>
    private static readonly List<RenderSetupData.UniqueSerializationData> ClothMeshes = new();
    private static int itemHash;
    private static ManualLogSource log;
    private static bool registered;

    internal static void Register(AssetBundle bundle, ManualLogSource logger)
    {
        // Set before the try block, so a failed registration is never retried.
        if (registered) return;
        registered = true;
        log = logger;
        try
        {
            var prefab = PrefabManager.Instance.GetPrefab(Item);
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) throw new Exception("Linen cape missing");
            var shared = drop.m_itemData.m_shared;
            if (shared.m_variants < 2 || shared.m_variants > 15 || shared.m_icons.Length != shared.m_variants)
                throw new Exception("Unexpected original variant/icon layout");
            var skin = prefab.transform.Find("attach_skin");
            // Uses the first skinned renderer that has a style-enabled material (see IsStyled).
            renderer = skin
                ? skin.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r =>
                    r.sharedMaterials.Any(IsStyled))
                : null;
            if (!renderer || !skin.GetComponentInChildren<ItemStyle>(true))
                throw new Exception("No native style renderer");
            sources = Designs.Select(id =>
                bundle.LoadAsset<Texture2D>($"assets/textures/shields/tower/{id}.png")).ToArray();
            if (sources.Any(t => !t))
                throw new Exception("Cape motif missing in bundle");
            original = renderer.sharedMesh;
            centred = Centre(original, renderer.bones);
            foreach (var cloth in skin.GetComponentsInChildren<MagicaCloth>(true))
            {
                var data = cloth.GetSerializeData2()?.preBuildData?.uniquePreBuildData?.renderSetupDataList;
                if (data != null) ClothMeshes.AddRange(data.Where(d => d != null &&
                    d.originalMesh == original));
            }
            // Example: with 4 native variants and 3 designs, First is 4, the custom variants are
            // 4, 5 and 6, and m_variants becomes 7.
            var first = shared.m_variants;
            var added = shared.m_icons.ToList();
            for (var i = 0; i < Designs.Length; i++)
                added.Add(Headless ? shared.m_icons[0] : Icon(
                    ShieldStyleRegistry.Read(sources[i]), Designs[i]));
            var harmony = new Harmony("quadatix.clanholddecor.cape-styles");
            harmony.Patch(AccessTools.Method(typeof(ItemStyle), "Setup"),
                prefix: new HarmonyMethod(typeof(CapeStyleRegistry), nameof(BeforeStyle)));
            harmony.Patch(AccessTools.Method(typeof(VisEquipment), "AttachArmor"),
                prefix: new HarmonyMethod(typeof(CapeStyleRegistry), nameof(BeforeAttach)),
                postfix: new HarmonyMethod(typeof(CapeStyleRegistry), nameof(AfterAttach)));
            var setup = AccessTools.Method(typeof(VariantDialog), "Setup");
            // The ShieldVariantScroll postfix is added only if that type has not already patched
            // VariantDialog.Setup; when no patch info exists, the ?? true makes it patch.
            if (!Harmony.GetPatchInfo(setup)?.Postfixes.Any(p =>
                    p.PatchMethod.DeclaringType == typeof(ShieldVariantScroll)) ?? true)
                harmony.Patch(setup, postfix: new HarmonyMethod(typeof(ShieldVariantScroll),
                    nameof(ShieldVariantScroll.AfterSetup)));
            foreach (Transform child in prefab.transform)
                if (child.GetComponentInChildren<ItemStyle>(true))
                    child.gameObject.AddComponent<CapeStyleVisual>();
            // Shared item data is changed only here, after every step that can throw, so a failure
            // leaves the native variants and icons as they were.
            First = first;
            icons = added.ToArray();
            itemHash = Item.GetStableHashCode();
            shared.m_icons = icons;
            shared.m_variants = icons.Length;
            Ready = true;
            log.LogInfo($"CLANHOLD_CAPE_STYLES: {Item}; originals={first}; added={Designs.Length}; centred cloth layout; cloth bindings={ClothMeshes.Count}");
        }
        catch (Exception e) { log.LogError($"Cape styles unavailable: {e}"); }
    }

    internal static bool IsStyled(Material m) =>
        m && m.HasProperty("_StyleTex") && m.GetTexture("_StyleTex") &&
        m.HasProperty("_UseStyles") && m.GetFloat("_UseStyles") > .5f;

    private static bool Custom(int variant) => variant >= First && variant < First + Designs.Length;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so an item matches if its drop prefab is the cape or if
    /// its icon array is the very array installed by Register.
    /// </summary>
    internal static bool IsCustomItem(ItemDrop.ItemData item) =>
        Ready && item != null && (item.m_dropPrefab &&
            Utils.GetPrefabName(item.m_dropPrefab) == Item || item.m_shared.m_icons == icons);

    /// <summary>
    /// Returns null for native variants and for other items.
    /// </summary>
    internal static string StyleName(ItemDrop.ItemData item, int index) =>
        IsCustomItem(item) && Custom(index) ? $"$clan_sail_{Designs[index - First]}" : null;

    private static Mesh Centre(Mesh mesh, Transform[] bones)
    {
        if (!mesh || !mesh.isReadable) throw new Exception("Cape mesh is not readable");
        var vertices = mesh.vertices;
        var uv = mesh.uv;
        var pose = mesh.bindposes;
        // The left shoulder bone's bind-pose position gives the reference x that CapeLayout.Centre
        // receives.
        var bone = Array.FindIndex(bones, b => b && b.name == "LeftShoulder");
        if (uv.Length != vertices.Length || bone < 0 || bone >= pose.Length)
            throw new Exception("Unexpected cape mesh layout");
        // Centre receives the vertex x values, the UVs, the triangles, the bone's x in mesh space
        // (inverse bind pose applied to the origin) and a tolerance of 0.1% of the mesh
        // half-width. It returns interleaved u,v pairs, which are unpacked below.
        var layout = CapeLayout.Centre(
            vertices.Select(p => p.x).ToArray(), uv.Select(p => p.x).ToArray(),
            uv.Select(p => p.y).ToArray(), mesh.triangles,
            pose[bone].inverse.MultiplyPoint3x4(Vector3.zero).x, mesh.bounds.extents.x * .001f);
        var clone = UnityEngine.Object.Instantiate(mesh);
        clone.name = "clan_cape_linen_centred";
        clone.uv = Enumerable.Range(0, uv.Length).Select(i =>
            new Vector2(layout[i * 2], layout[i * 2 + 1])).ToArray();
        // Tangents depend on UVs, so they are rebuilt after the UVs are replaced.
        clone.RecalculateTangents();
        return clone;
    }

    /// <summary>
    /// __state tells AfterAttach whether the centred mesh was lent and must be put back.
    /// </summary>
    private static void BeforeAttach(int itemHash, int variant, out bool __state)
    {
        __state = Ready && !Headless && itemHash == CapeStyleRegistry.itemHash && Custom(variant) &&
            renderer && centred;
        if (__state) Lend(centred);
    }

    private static void AfterAttach(bool __state)
    {
        if (__state) Lend(original);
    }

    /// <summary>
    /// Changes the prefab's shared renderer mesh and cloth data, which is why BeforeAttach and
    /// AfterAttach must always run as a pair.
    /// </summary>
    private static void Lend(Mesh mesh)
    {
        renderer.sharedMesh = mesh;
        foreach (var data in ClothMeshes) data.originalMesh = mesh;
    }

    /// <summary>
    /// Runs before the native style setup and maps the variant index to one the native code
    /// understands.
    /// </summary>
    private static void BeforeStyle(ItemStyle __instance, ref int style)
    {
        if (!Ready) return;
        var visual = __instance.GetComponentInParent<CapeStyleVisual>(true);
        if (!visual) return;
        // Native indices below First reach Apply(-1), which restores the original materials.
        var painted = Custom(style);
        try { visual.Apply(painted ? style - First : -1); }
        catch (Exception e)
        {
            log.LogWarning($"Cape painting failed, using original: {e.Message}");
            visual.Apply(-1);
            painted = false;
        }
        // Example: with First = 4, style 5 paints design 1 and passes 1 on. A failed paint passes
        // 0, indices at or past First that are not custom also become 0, and negative indices
        // become 0.
        if (style >= First) style = painted ? 1 : 0;
        if (style < 0) style = 0;
    }

    internal static Material Paint(Material source, int design)
    {
        // Returns the source unchanged in headless mode or when the material has no style texture.
        if (Headless || !IsStyled(source)) return source;
        var key = $"{source.GetInstanceID()}:{design}";
        if (Painted.TryGetValue(key, out var painted)) return painted;
        if (!Atlases.TryGetValue(design, out var atlas))
        {
            atlas = BuildAtlas(ShieldStyleRegistry.Read(sources[design]));
            atlas.name = $"clan_cape_{Designs[design]}";
            Atlases.Add(design, atlas);
        }
        painted = new Material(source) { name = $"clan_cape_{Designs[design]}" };
        painted.SetTexture("_StyleTex", atlas);
        painted.SetFloat("_Style", 1);
        Painted.Add(key, painted);
        return painted;
    }

    /// <summary>
    /// Averages the four corner texels and forces the result opaque.
    /// </summary>
    private static Color Background(Texture2D art)
    {
        var c = (art.GetPixel(0, 0) + art.GetPixel(art.width - 1, 0) +
            art.GetPixel(0, art.height - 1) +
            art.GetPixel(art.width - 1, art.height - 1)) * .25f;
        c.a = 1;
        return c;
    }

    /// <summary>
    /// Fills the atlas with the background colour, then paints a 256x512 tile at columns 256 to 511
    /// and rows 0 to 511. Each texel is the average of a 3x3 grid of samples mapped through
    /// CapeLayout.ArtU and ArtV.
    /// </summary>
    private static Texture2D BuildAtlas(Texture2D art)
    {
        var pixels = art.GetPixels32();
        var artWidth = art.width;
        var artHeight = art.height;
        var back = (Color32)Background(art);
        back.a = 255;
        var atlas = new Color32[1024 * 2048];
        for (var i = 0; i < atlas.Length; i++) atlas[i] = back;
        for (var y = 0; y < TileH; y++)
            for (var x = 0; x < TileW; x++)
            {
                int r = 0, g = 0, b = 0;
                // Rows whose centre maps to a negative ArtV keep the background colour.
                if (CapeLayout.ArtV((y + .5f) / TileH) >= 0)
                    for (var sy = 0; sy < 3; sy++)
                        for (var sx = 0; sx < 3; sx++)
                        {
                            var u = CapeLayout.ArtU((x + (sx + .5f) / 3) / TileW);
                            // Sub-samples near that edge can map below zero, so v is clamped to 0.
                            var v = Mathf.Max(0, CapeLayout.ArtV((y + (sy + .5f) / 3) / TileH));
                            // Nearest-texel lookup, with indices clamped to the last row and
                            // column.
                            var texel = pixels[
                                Mathf.Min((int)(v * artHeight), artHeight - 1) * artWidth +
                                Mathf.Min((int)(u * artWidth), artWidth - 1)];
                            r += texel.r; g += texel.g; b += texel.b;
                        }
                else continue;
                atlas[y * 1024 + x + TileW] = new Color32(
                    (byte)(r / 9), (byte)(g / 9), (byte)(b / 9), 255);
            }
        // Point filtering with mipmaps. Apply(false, true) after compressing makes the texture
        // unreadable from then on, so the atlas cannot be sampled again.
        var texture = new Texture2D(1024, 2048, TextureFormat.RGB24, true);
        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.SetPixels32(atlas);
        texture.Apply(true);
        texture.Compress(false);
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>
    /// Draws a cape silhouette that widens toward the bottom and has a neck opening, tinted with
    /// the motif, darkened at the edges and shaded by a cosine fold pattern.
    /// </summary>
    private static Sprite Icon(Texture2D art, string id)
    {
        var image = new Color32[128 * 128];
        for (var py = 0; py < 128; py++)
        {
            var t = 1 - (py + .5f) / 128;
            // Rows outside this band keep the zeroed default and stay transparent.
            if (t < .06f || t > .96f) continue;
            var v = (t - .06f) / .9f;
            // Example: at v = 0 the shape spans 2 x 0.27 of the icon, about 69 pixels; at v = 1 it
            // spans 0.84, about 108 pixels.
            var width = .27f + .15f * v;
            // The neck hole is 0.28 wide at the top and narrows to nothing at v = 0.1.
            var hole = v < .1f ? .28f * (1 - v / .1f) : -1;
            for (var px = 0; px < 128; px++)
            {
                var u = ((px + .5f) / 128 - .5f) / width;
                if (Mathf.Abs(u) > 1 || Mathf.Abs(u) < hole) continue;
                var color = art.GetPixel(Mathf.Clamp((int)((u + 1) * .5f * art.width), 0, art.width - 1),
                    Mathf.Clamp((int)((1 - v) * art.height), 0, art.height - 1));
                var edge = Mathf.Abs(u) > .9f || v > .965f || Mathf.Abs(u) < hole + .08f;
                color *= (edge ? .55f : 1f) * (.92f + .08f * Mathf.Cos(u * 7));
                color.a = 1;
                image[py * 128 + px] = color;
            }
        }
        var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Point;
        texture.name = $"clan_cape_{id}_icon";
        texture.SetPixels32(image);
        texture.Apply(false, true);
        return Sprite.Create(texture, new Rect(0, 0, 128, 128), new Vector2(.5f, .5f));
    }
}

/// <summary>
/// Caches the renderers and their original materials on the first Apply. Every later call paints
/// from those originals, never from already painted materials, and -1 restores them.
/// </summary>
public sealed class CapeStyleVisual : MonoBehaviour
{
    private Renderer[] renderers;
    private Material[][] originals;

    internal void Apply(int design)
    {
        if (renderers == null)
        {
            renderers = GetComponentsInChildren<Renderer>(true);
            originals = renderers.Select(r => r.sharedMaterials).ToArray();
        }
        for (var i = 0; i < renderers.Length; i++)
            if (renderers[i]) renderers[i].sharedMaterials = design < 0 ? originals[i] :
                originals[i].Select(m => CapeStyleRegistry.Paint(m, design)).ToArray();
    }
}
