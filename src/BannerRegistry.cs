/*
 * Builds one buildable wall-banner piece for each of the 23 motifs in each of the 4 shapes. For
 * each pair it loads the shape's model and the motif artwork, clones piece_banner04, and strips
 * its children and physics. It then puts the model inside with swapped materials and a mount
 * collider, points WearNTear at the model, adds German and English strings, makes an icon, and
 * hands a CustomPiece to PieceManager.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace ClanholdDecor
{
internal static class BannerRegistry
{
    internal static void Register(AssetBundle bundle, ManualLogSource log)
    {
        Shape[] shapes =
        {
            new Shape("small", "Klein", "Small", 0.8f, 1.2f, 1),
            new Shape("long", "Lang", "Long", 0.95f, 2.4f, 2),
            new Shape("wide", "Breit", "Wide", 2.2f, 1.1f, 2),
            new Shape("gate", "Torbanner", "Gate banner", 3.0f, 4.0f, 4),
        };
        foreach (BannerCatalog.Motif motif in BannerCatalog.Motifs)
            foreach (Shape shape in shapes)
        {
            string motifId = motif.Id;
            string prefix = "clan_banner_" + motifId + "_" + shape.Id;
            GameObject template = null;
            try
            {
                var source = bundle.LoadAsset<GameObject>(
                    "assets/prefabs/clan_banner_" + shape.Id + "_visual.prefab");
                // A null graphics device means nothing can be drawn, so the artwork is used
                // unprocessed and no icon is made, while the prefab, translations and piece are
                // still registered.
                bool headlessLoad = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
                var art = bundle.LoadAsset<Texture2D>(motif.Legacy
                    ? "assets/textures/banners/" + motifId + "_" + shape.Id + ".png"
                    : BannerCatalog.SourcePath(motifId, shape.Id));
                if (!source || !art) throw new InvalidOperationException(
                    "Banner model or motif missing: " + prefix);
                // Non-legacy artwork is passed through ShieldStyleRegistry.Read and redrawn onto a
                // canvas sized to this shape's cloth.
                if (!motif.Legacy && !headlessLoad) art = BannerArtwork.Build(
                    ShieldStyleRegistry.Read(art), shape.Width, shape.Height,
                    shape.Id);
                template = PrefabManager.Instance.CreateClonedPrefab(
                    prefix, "piece_banner04");
                if (!template) throw new InvalidOperationException(
                    "Could not clone vanilla banner");
                template.transform.localScale = Vector3.one;
                // Children are copied into an array first, because destroying them while
                // enumerating the transform would change the set being walked.
                foreach (Transform child in template.transform.Cast<Transform>()
                    .ToArray()) UnityEngine.Object.DestroyImmediate(child.gameObject);
                // Only the new model and the mount collider added below should shape the piece, so
                // the clone's own colliders, LOD groups and animators are removed.
                foreach (Collider old in template.GetComponents<Collider>())
                    UnityEngine.Object.DestroyImmediate(old);
                foreach (LODGroup old in template.GetComponents<LODGroup>())
                    UnityEngine.Object.DestroyImmediate(old);
                foreach (Animator old in template.GetComponents<Animator>())
                    UnityEngine.Object.DestroyImmediate(old);

                GameObject model = UnityEngine.Object.Instantiate(source,
                    template.transform, false);
                model.name = prefix + "_visual";
                Material wood = Plugin.Donor("woodwall", "woodwall");
                Material iron = Plugin.Donor("woodiron_beam", "Ironbeam_mat");
                Material leather = Plugin.Donor("LeatherScraps", "leatherscraps");
                Material cloth = Plugin.Donor("piece_banner04", "Banner_Border_RedWhite_1_mat");
                // The cloth shows the whole artwork once without a tint. Where the shader has
                // them, the sway, ripple, push and bump values are zeroed, so the cloth stays flat
                // and still.
                cloth.name = prefix + "_cloth";
                cloth.mainTexture = art;
                cloth.mainTextureScale = Vector2.one;
                cloth.mainTextureOffset = Vector2.zero;
                if (cloth.HasProperty("_Color")) cloth.SetColor("_Color", Color.white);
                foreach (string displacement in new[]
                    { "_SwayDistance", "_RippleDistance", "_PushDistance" })
                    if (cloth.HasProperty(displacement)) cloth.SetFloat(displacement, 0f);
                if (cloth.HasProperty("_BumpScale")) cloth.SetFloat("_BumpScale", 0f);
                // Materials are chosen by substring in a fixed order. A name containing both Cloth
                // and Leather gets the cloth, and anything unmatched gets wood.
                foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
                    renderer.sharedMaterials = renderer.sharedMaterials.Select(mat =>
                        mat.name.Contains("Cloth") ? cloth
                        : mat.name.Contains("Leather") ? leather
                        : mat.name.Contains("Metal") ? iron : wood).ToArray();
                foreach (Transform point in model.GetComponentsInChildren<Transform>(true))
                    if (point.name.StartsWith("snap_wall_", StringComparison.Ordinal))
                        point.gameObject.tag = "snappoint";

                var mount = new GameObject("banner_mount");
                mount.transform.SetParent(template.transform, false);
                mount.layer = LayerMask.NameToLayer("piece");
                var body = mount.AddComponent<BoxCollider>();
                body.center = new Vector3(0f, -0.025f, 0.045f);
                // The rail is 0.12 m wider than the cloth on each side, and its centre also
                // becomes the WearNTear centre-of-mass offset.
                body.size = new Vector3(shape.Width + 0.24f, 0.16f, 0.16f);
                WearNTear wear = template.GetComponent<WearNTear>();
                // New, worn and broken states all point at the same model, so damage never swaps
                // the visuals; the wet and snow variants are cleared.
                wear.m_new = model;
                wear.m_worn = model;
                wear.m_broken = model;
                wear.m_nonSolidRenderers.Clear();
                wear.m_wet = null; wear.m_snow = null;
                wear.m_snowWorn = null; wear.m_snowBroken = null;
                wear.m_fragmentRoots = new[] { model };
                wear.m_supports = false; wear.m_noSupportWear = true;
                wear.m_comOffset = body.center;

                var i18n = LocalizationManager.Instance.GetLocalization();
                // German sizes use a decimal comma and drop trailing zeros, so the long shape
                // reads "0,95 × 2,4 m" and the gate shape "3 × 4 m".
                i18n.AddTranslation("German", new Dictionary<string, string> {
                    { prefix, motif.German + " – " + shape.German },
                    { prefix + "_description", "Gemustertes Wandbanner. Stofffläche "
                        + shape.Width.ToString("0.##", CultureInfo.GetCultureInfo("de-DE"))
                        + " × " + shape.Height.ToString("0.##", CultureInfo.GetCultureInfo("de-DE"))
                        + " m." } });
                i18n.AddTranslation("English", new Dictionary<string, string> {
                    { prefix, motif.English + " – " + shape.English },
                    { prefix + "_description", "Patterned wall banner. Cloth "
                        + shape.Width.ToString("0.##", CultureInfo.InvariantCulture)
                        + " × " + shape.Height.ToString("0.##", CultureInfo.InvariantCulture)
                        + " m." } });

                Sprite icon = null;
                if (!headlessLoad)
                {
                    icon = motif.Legacy
                        ? RenderManager.Instance.Render(new RenderManager.RenderRequest(
                            model) { Width = 256, Height = 256,
                                Rotation = Quaternion.Euler(0f, -8f, 0f),
                            UseCache = false, ParticleSimulationTime = -1f })
                        : BannerArtwork.Icon(art, shape.Id);
                    if (!icon) throw new InvalidOperationException(
                        "Banner icon rendering failed: " + prefix);
                    icon.name = prefix + "_icon";
                    // Runs only after BannerArtwork.Icon has read the pixels. Passing true makes
                    // the texture unreadable, so moving this call earlier would leave Icon nothing
                    // to read.
                    if (!motif.Legacy) art.Apply(false, true);
                }

                // Legacy motifs share the category Clanbau; others are grouped per shape, such as
                // "Banner Lang" or "Banner Tor".
                var piece = new CustomPiece(template, false, new PieceConfig {
                    Name = "$" + prefix, Description = "$" + prefix + "_description",
                    PieceTable = "Hammer",
                    Category = motif.Legacy ? "Clanbau"
                        : (shape.Id == "gate" ? "Banner Tor" : "Banner " + shape.German),
                    CraftingStation = "piece_workbench", Icon = icon,
                    Requirements = new[] {
                        new RequirementConfig("LeatherScraps", 6 * shape.Cost, 0, true),
                        new RequirementConfig("FineWood", 2 * shape.Cost, 0, true),
                        new RequirementConfig(motif.Pigment, 4 * shape.Cost, 0, true),
                    } });
                if (!PieceManager.Instance.AddPiece(piece))
                    throw new InvalidOperationException("Piece registration refused: " + prefix);
                log.LogInfo("CLANHOLD_BANNER_REGISTERED: " + prefix + "; "
                    + motif.German + "; own motif and client icon; fixed cloth, displacement disabled");
            }
            catch (Exception ex)
            {
                // A failure for one motif and shape destroys the half-built clone, is logged, and
                // the loop moves on, so other banners still register.
                if (template) UnityEngine.Object.Destroy(template);
                log.LogError("Clanhold banner registration failed: " + prefix + "; " + ex);
            }
        }
    }

    private sealed class Shape
    {
        /// <summary>
        /// Width and Height are the cloth size in metres and set the texture aspect, the collider
        /// width and the descriptions; Cost multiplies every requirement.
        /// </summary>
        public string Id, German, English;
        public float Width, Height;
        public int Cost;
        public Shape(string id, string german, string english,
            float width, float height, int cost)
        { Id = id; German = german; English = english;
            Width = width; Height = height; Cost = cost; }
    }
}
}
