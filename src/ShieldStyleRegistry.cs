/*
 * Adds the painted sail designs as extra style variants of the round and tower shields, and holds
 * what the cape and banner registries share with it: the design list, the headless test and Read,
 * which copies any texture into a readable one. Register checks each shield prefab, loads one motif
 * per design and shape, appends generated icons after the native ones and installs the Harmony
 * patches. The ItemStyle.Setup prefix has ShieldStyleVisual swap in painted materials, whose style
 * texture is a copy of the native one with the motif in the second tile of its bottom row. Every
 * patch checks Ready, which is set only when Register finishes without error.
 */
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace ClanholdDecor;

internal static class ShieldStyleRegistry
{
    /// <summary>
    /// The sail designs without "vanilla", in the same order; added variant First + i shows
    /// design i.
    /// </summary>
    internal static readonly string[] Designs = ShipSailSelector.Designs.Where(d => d != "vanilla").ToArray();
    internal static bool Headless => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
    internal static bool Ready { get; private set; }
    /// <summary>
    /// The shields that get the designs; Tower selects the tower motifs and outline, the others
    /// use the round ones.
    /// </summary>
    private static readonly (string Name, bool Tower)[] Items =
        { ("ShieldWood", false), ("ShieldBanded", false), ("ShieldWoodTower", true) };
    /// <summary>
    /// Filled only on success: each shield's prefab name, its installed icon array and its native
    /// variant count.
    /// </summary>
    private static readonly List<(string Name, Sprite[] Icons, int First)> Added = new();
    /// <summary>
    /// Keyed by source material instance id, design index and shape, so each native material gets
    /// at most one painted copy per design.
    /// </summary>
    private static readonly Dictionary<(int, int, bool), Material> Painted = new();
    private static readonly Color Rim = new(.3f, .3f, .32f), Wood = new(.45f, .32f, .2f);
    /// <summary>
    /// Unreadable motifs from the bundle, indexed [0 round, 1 tower][design].
    /// </summary>
    private static Texture2D[][] sources;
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
            sources = new[] { "round", "tower" }.Select(shape => Designs.Select(id =>
                bundle.LoadAsset<Texture2D>($"assets/textures/shields/{shape}/{id}.png")).ToArray()).ToArray();
            if (sources.Any(shape => shape.Any(t => !t)))
                throw new Exception("Shield motif missing in bundle");
            // Icons are drawn once per shape and shared by the shields of that shape.
            var drawn = Headless ? null : sources.Select((shape, tower) => shape.Select((art, i) =>
                Icon(Read(art), Designs[i], tower == 1)).ToArray()).ToArray();
            // ToList runs every check for all shields before anything is changed.
            var shields = Items.Select(item =>
            {
                var prefab = PrefabManager.Instance.GetPrefab(item.Name);
                var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (!drop) throw new Exception($"{item.Name} missing");
                var shared = drop.m_itemData.m_shared;
                if (shared.m_variants < 2 || shared.m_variants > 15 || shared.m_icons.Length != shared.m_variants)
                    throw new Exception($"Unexpected original variant/icon layout of {item.Name}");
                var attach = prefab.transform.Find("attach");
                if (!attach || !attach.GetComponentInChildren<ItemStyle>(true) ||
                    !attach.GetComponentsInChildren<Renderer>(true).Any(r =>
                        r.sharedMaterials.Any(CapeStyleRegistry.IsStyled)))
                    throw new Exception($"{item.Name} has no native style renderer");
                // Example: with 4 native variants, design i becomes variant 4 + i; headless, every
                // added variant shows the first native icon.
                var icons = shared.m_icons.Concat(Enumerable.Range(0, Designs.Length).Select(i =>
                    Headless ? shared.m_icons[0] : drawn[item.Tower ? 1 : 0][i])).ToArray();
                return (item.Name, item.Tower, prefab, shared, icons);
            }).ToList();
            var harmony = new Harmony("quadatix.clanholddecor.shield-styles");
            harmony.Patch(AccessTools.Method(typeof(ItemStyle), "Setup"),
                prefix: new HarmonyMethod(typeof(ShieldStyleRegistry), nameof(BeforeStyle)));
            harmony.Patch(AccessTools.Method(typeof(VariantDialog), "Setup"),
                postfix: new HarmonyMethod(typeof(ShieldVariantScroll), nameof(ShieldVariantScroll.AfterSetup)));
            foreach (var shield in shields)
            {
                // The visual's public fields are copied when the game instantiates the child.
                foreach (Transform child in shield.prefab.transform)
                    if (child.GetComponentInChildren<ItemStyle>(true))
                    {
                        var visual = child.gameObject.AddComponent<ShieldStyleVisual>();
                        visual.First = shield.shared.m_variants;
                        visual.Tower = shield.Tower;
                    }
                // Shared item data is changed only here, after every step that can throw, so a
                // failure leaves the native variants and icons as they were.
                Added.Add((shield.Name, shield.icons, shield.shared.m_variants));
                shield.shared.m_icons = shield.icons;
                shield.shared.m_variants = shield.icons.Length;
            }
            Ready = true;
            log.LogInfo($"CLANHOLD_SHIELD_STYLES: {string.Join(", ", Added.Select(s => $"{s.Name} originals={s.First}"))}; added={Designs.Length} each");
        }
        catch (Exception e) { log.LogError($"Shield styles unavailable: {e}"); }
    }

    /// <summary>
    /// Returns a readable RGBA copy of the same size; the texture itself may be unreadable, as the
    /// bundle's are, because it is drawn through a temporary render target.
    /// </summary>
    internal static Texture2D Read(Texture2D texture)
    {
        // The active render target is saved so that finally can restore it.
        RenderTexture previous = RenderTexture.active, temp = RenderTexture.GetTemporary(texture.width,
            texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        try
        {
            Graphics.Blit(texture, temp);
            RenderTexture.active = temp;
            var copy = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false) { name = texture.name };
            copy.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
            copy.Apply();
            return copy;
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temp);
        }
    }

    /// <summary>
    /// Returns null for native variants and for other items. A shield matches by its drop prefab's
    /// name or by the very icon array installed by Register.
    /// </summary>
    internal static string StyleName(ItemDrop.ItemData item, int index)
    {
        if (!Ready || item == null) return null;
        foreach (var shield in Added)
            if (item.m_dropPrefab && Utils.GetPrefabName(item.m_dropPrefab) == shield.Name ||
                item.m_shared.m_icons == shield.Icons)
                return index >= shield.First && index < shield.First + Designs.Length ?
                    $"$clan_sail_{Designs[index - shield.First]}" : null;
        return null;
    }

    /// <summary>
    /// Runs before the native style setup: a custom variant is painted and passed on as style 1,
    /// a native one restores the original materials and keeps its index.
    /// </summary>
    private static void BeforeStyle(ItemStyle __instance, ref int style)
    {
        var visual = Ready ? __instance.GetComponentInParent<ShieldStyleVisual>(true) : null;
        if (!visual) return;
        var painted = style >= visual.First && style < visual.First + Designs.Length;
        try { visual.Apply(painted ? style - visual.First : -1); }
        catch (Exception e)
        {
            log.LogWarning($"Shield painting failed, using original: {e.Message}");
            visual.Apply(-1);
            painted = false;
        }
        // A failed paint, and any index at or past First that is not custom, passes 0 on.
        if (style >= visual.First) style = painted ? 1 : 0;
        if (style < 0) style = 0;
    }

    internal static Material Paint(Material source, int design, bool tower)
    {
        // Returns the source unchanged in headless mode or when the material has no style texture.
        if (Headless || !CapeStyleRegistry.IsStyled(source)) return source;
        var key = (source.GetInstanceID(), design, tower);
        if (Painted.TryGetValue(key, out var painted)) return painted;
        var style = Read((Texture2D)source.GetTexture("_StyleTex"));
        var art = Read(sources[tower ? 1 : 0][design]);
        var pixels = style.GetPixels32();
        var motif = art.GetPixels32();
        // The tile is a quarter of the atlas each way, second from the left in the bottom row,
        // where the cape atlas places its tile too; each pixel takes the nearest motif texel,
        // blended over the native tile by the motif's alpha.
        int tileW = style.width / 4, tileH = style.height / 4;
        for (var y = 0; y < tileH; y++)
            for (var x = 0; x < tileW; x++)
            {
                var texel = motif[(int)((y + .5f) / tileH * art.height) * art.width +
                    (int)((x + .5f) / tileW * art.width)];
                var t = texel.a / 255f;
                var i = y * style.width + tileW + x;
                pixels[i] = (Color)pixels[i] * (1 - t) + (Color)texel * t;
            }
        style.SetPixels32(pixels);
        style.Apply();
        style.name = $"clan_shield_{Designs[design]}_style";
        painted = new Material(source) { name = $"clan_shield_{Designs[design]}" };
        painted.SetTexture("_StyleTex", style);
        painted.SetFloat("_Style", 1);
        Painted.Add(key, painted);
        return painted;
    }

    /// <summary>
    /// Draws the motif on a wooden face inside a shield outline with an iron rim: a circle for
    /// round shields, and for tower shields an upright box with rounded corners (a^4 + b^4 = 1).
    /// </summary>
    private static Sprite Icon(Texture2D art, string id, bool tower)
    {
        float halfW = tower ? .62f : .9f, halfH = tower ? .92f : .9f, rim = tower ? .6f : .78f;
        var image = new Color32[128 * 128];
        for (var py = 0; py < 128; py++)
            for (var px = 0; px < 128; px++)
            {
                // a and b run from -1 to 1 across the outline's box; q is 1 on the outline.
                var a = ((px + .5f) / 64 - 1) / halfW;
                var b = ((py + .5f) / 64 - 1) / halfH;
                var q = tower ? a * a * a * a + b * b * b * b : a * a + b * b;
                // Pixels outside the outline keep the zeroed default and stay transparent.
                if (q > 1) continue;
                var texel = art.GetPixel(Mathf.Min((int)((a + 1) * .5f * art.width), art.width - 1),
                    Mathf.Min((int)((b + 1) * .5f * art.height), art.height - 1));
                var color = q > rim ? Rim : Wood * (1 - texel.a) + texel * texel.a;
                color.a = 1;
                image[py * 128 + px] = color;
            }
        var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Point;
        texture.name = $"clan_shield_{id}_{(tower ? "tower" : "round")}_icon";
        texture.SetPixels32(image);
        texture.Apply(false, true);
        return Sprite.Create(texture, new Rect(0, 0, 128, 128), new Vector2(.5f, .5f));
    }
}

/// <summary>
/// Sits on a shield child that holds an ItemStyle; First and Tower are public so that the copy the
/// game attaches keeps them. Caches the renderers and their original materials on the first Apply,
/// paints from those originals on every later call, and -1 restores them.
/// </summary>
public sealed class ShieldStyleVisual : MonoBehaviour
{
    public int First;
    public bool Tower;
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
                originals[i].Select(m => ShieldStyleRegistry.Paint(m, design, Tower)).ToArray();
    }
}
