/*
 * Gives each ship instance its own copies of its sail materials and replaces their main texture
 * with a chosen design, baked to fit the sail cloth. Start finds the sail renderers, records each
 * copy's cloth UV rectangle, original texture, tiling and flip, registers the RPCs and applies the
 * stored design. Request sends the next or previous design, with the revision it saw, to the
 * owner. Receive on the owner checks the request, then writes the design and an incremented
 * revision to the ZDO and replies. Update on every peer reapplies the design whenever the ZDO
 * value changes. Baked textures and cutout measurements are cached in static dictionaries shared
 * by all ships.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace ClanholdDecor
{
    // Every ship shares one prefab, so the choice is stored and rendered per instance
    // on copies of the sail materials.
    public sealed class ShipSailSelector : MonoBehaviour
    {
        /// <summary>
        /// Request cycles through this order and wraps at both ends; index 0 is the fallback for
        /// unknown names.
        /// </summary>
        internal static readonly string[] Designs = { "vanilla", "eldevel_dragon", "yggdrasil", "jormungandr", "raven", "thor", "odin", "eldevel_ember", "eldevel_storm", "moonwolf", "mountaingoat", "ferngrove", "thistlecrown", "mushroomwood", "antlerhart", "krakentide", "sunshield", "wildbloom", "moonmoth", "purplecrow", "dodo", "bear" };
        /// <summary>
        /// Apply looks designs up here, and a design without an entry shows the original sail
        /// textures.
        /// </summary>
        internal static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        public string CurrentName => "$clan_sail_" + current;
        private const string Key = "clanhold_sail_design_v1";
        /// <summary>
        /// Counts accepted changes, so a request built on an older revision is rejected.
        /// </summary>
        private const string Revision = "clanhold_sail_revision_v1";
        private const string Rpc = "Clanhold_SetSail";
        private const string Reply = "Clanhold_SetSailReply";
        public Transform Handle;
        private ZNetView view;
        /// <summary>
        /// Set only at the end of Start, so Request and Update do nothing before then.
        /// </summary>
        private bool ready;
        private string current = Designs[0];
        /// <summary>
        /// Parallel lists, all appended together in Copy; entry i of each list describes
        /// materials[i].
        /// </summary>
        private readonly List<Material> materials = new List<Material>();
        private readonly List<Texture> originals = new List<Texture>();
        private readonly List<Vector2> originalScales = new List<Vector2>();
        private readonly List<Vector2> originalOffsets = new List<Vector2>();
        private readonly List<Rect> cloths = new List<Rect>();
        private readonly List<bool> flips = new List<bool>();
        /// <summary>
        /// Entries are reused only while the texture still exists; the key covers the design, flip,
        /// cloth, original texture, tiling and offset.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Baked = new Dictionary<string, Texture2D>();
        /// <summary>
        /// UV rectangle used when mesh UVs cannot be read or do not look like a cloth area.
        /// </summary>
        private static readonly Rect DefaultCloth = Rect.MinMaxRect(.014667394f, .15250283f, .9853326f, .84749717f);
        private static readonly Dictionary<string, Fit> Fits = new Dictionary<string, Fit>();
        /// <summary>
        /// Centre is the UV point the motif is centred on; Cutout is set when any measured pixel
        /// has alpha below 128.
        /// </summary>
        private sealed class Fit { public Vector2 Centre; public bool Cutout; }

        private void Start()
        {
            view = GetComponent<ZNetView>();
            // Without a valid view, ready stays false and the selector stays inert.
            if (!view || !view.IsValid()) return;
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                // Inactive children are included by the search and then skipped here.
                if (!renderer.gameObject.activeInHierarchy || !renderer.sharedMaterials.Any(IsSail)) continue;
                Mesh sourceMesh = renderer is SkinnedMeshRenderer skinnedRenderer ? skinnedRenderer.sharedMesh : (renderer.GetComponent<MeshFilter>()?.sharedMesh);
                Rect cloth = ClothArea(sourceMesh);
                Material[] originals = renderer.sharedMaterials;
                // A single-submesh sail gets two copies: the extra material draws the same submesh
                // again, one copy culling back faces (2) and one front faces (1). Each gets the
                // opposite flip, so the motif reads the right way from both sides.
                if (originals.Length == 1 && sourceMesh && sourceMesh.subMeshCount == 1 && originals[0].HasProperty("_Cull"))
                {
                    bool mirrored = FrontIsMirrored(sourceMesh);
                    Material front = Copy(originals[0], cloth, mirrored);
                    front.SetFloat("_Cull", 2f); // front only, sampling this mesh's UV mirror
                    Material back = Copy(originals[0], cloth, !mirrored);
                    back.SetFloat("_Cull", 1f); // back only
                    renderer.sharedMaterials = new[] { front, back };
                    continue;
                }
                // Only sail materials are copied, without a flip; other materials stay shared.
                renderer.sharedMaterials = originals.Select(source => IsSail(source) ? Copy(source, cloth, false) : source).ToArray();
            }
            if (materials.Count == 0) Debug.LogWarning("ClanholdDecor: no sail cloth found on " + name);
            view.Register<long, string, int>(Rpc, Receive);
            // The retry message appears only when the current owner replies with a rejection.
            view.Register<bool>(Reply, (sender, ok) =>
            {
                if (view.IsValid() && sender == view.GetZDO().GetOwner() && !ok && Player.m_localPlayer)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$clan_sail_retry");
            });
            ready = true;
            // Shows the stored design at once; Update picks up later changes.
            Apply(view.GetZDO().GetString(Key, Designs[0]));
        }

        public bool Request(Humanoid human, bool previous)
        {
            // Only the local player within 2.5 units of Handle may ask; false leaves the
            // interaction unhandled.
            if (!ready || !view.IsValid() || human != Player.m_localPlayer ||
                Vector3.Distance(human.transform.position, Handle.position) > 2.5f) return false;
            int index = Array.IndexOf(Designs, current);
            // Stepping back adds Length - 1. With 22 designs, next from index 21 gives (21 + 1) %
            // 22 = 0, and previous from 0 gives (0 + 21) % 22 = 21. Math.Max turns a not-found -1
            // into 0.
            index = (Math.Max(index, 0) + (previous ? Designs.Length - 1 : 1)) % Designs.Length;
            // The revision is the one this peer currently sees; if another change was accepted in
            // the meantime, the owner's revision differs and Receive rejects the request.
            view.InvokeRPC(Rpc, Player.m_localPlayer.GetPlayerID(), Designs[index], view.GetZDO().GetInt(Revision, 0));
            return true;
        }

        private void Receive(long sender, long playerId, string design, int expected)
        {
            // Only the owner decides; other peers ignore the request.
            if (!view.IsValid() || !view.IsOwner()) return;
            // The player ID must belong to a player whose ZDO is owned by the sending peer, so a
            // peer can only act for a player it controls.
            Player player = Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerID() == playerId && p.GetComponent<ZNetView>() && p.GetComponent<ZNetView>().IsValid() && p.GetComponent<ZNetView>().GetZDO().GetOwner() == sender);
            // expected < int.MaxValue keeps expected + 1 from overflowing.
            bool valid = player && Vector3.Distance(player.transform.position, Handle.position) <= 2.5f && Array.IndexOf(Designs, design) >= 0 && expected == view.GetZDO().GetInt(Revision, 0) && expected < int.MaxValue;
            // The owner applies the change immediately; other peers follow through Update.
            if (valid) { view.GetZDO().Set(Key, design); view.GetZDO().Set(Revision, expected + 1); Apply(design); }
            // A reply is sent for rejected requests too.
            view.InvokeRPC(sender, Reply, valid);
        }

        private void Update()
        {
            if (!ready || !view.IsValid()) return;
            string design = view.GetZDO().GetString(Key, Designs[0]);
            // An unknown stored name is treated as the first design.
            if (Array.IndexOf(Designs, design) < 0) design = Designs[0];
            if (design != current) Apply(design);
        }

        // Sail cloth is recognised by material name; this selector's own copies are skipped.
        private static bool IsSail(Material m)
        {
            // Copies are named with the excluded prefix in Copy, so a copy is never copied again.
            return m && m.HasProperty("_MainTex") &&
                   m.name.IndexOf("sail", StringComparison.OrdinalIgnoreCase) >= 0 &&
                   !m.name.StartsWith("clan_ship_sail", StringComparison.Ordinal);
        }

        private Material Copy(Material source, Rect cloth, bool flip)
        {
            // Each ship edits its own copy, so the shared prefab material stays unchanged.
            Material instance = new Material(source) { name = "clan_ship_sail_instance" };
            materials.Add(instance); cloths.Add(cloth); flips.Add(flip);
            originals.Add(source.mainTexture); originalScales.Add(source.mainTextureScale); originalOffsets.Add(source.mainTextureOffset);
            return instance;
        }

        private static Rect ClothArea(Mesh mesh)
        {
            try
            {
                Vector2[] uv = mesh && mesh.isReadable ? mesh.uv : null;
                if (uv == null || uv.Length < 4) return DefaultCloth;
                float minU = uv.Min(p => p.x), maxU = uv.Max(p => p.x), minV = uv.Min(p => p.y), maxV = uv.Max(p => p.y);
                // UV bounds are used only if they span more than 0.2 on both axes and stay within
                // -0.01 to 1.01. For example, UVs from 0.1 to 0.9 give that rectangle, while a U
                // span of 0 to 0.15 falls back to DefaultCloth.
                return maxU - minU > .2f && maxV - minV > .2f && minU >= -.01f && maxU <= 1.01f && minV >= -.01f && maxV <= 1.01f ? Rect.MinMaxRect(minU, minV, maxU, maxV) : DefaultCloth;
            }
            catch { return DefaultCloth; }
        }

        private static bool FrontIsMirrored(Mesh mesh)
        {
            try
            {
                // An unreadable mesh is treated as mirrored.
                if (!mesh.isReadable) return true;
                Vector2[] uv = mesh.uv; int[] tris = mesh.triangles; double area = 0;
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector2 a = uv[tris[i]], b = uv[tris[i + 1]], c = uv[tris[i + 2]];
                    // Sums twice the signed UV area of each triangle in index order. For example,
                    // the triangle (0,0), (1,0), (0,1) adds 1, so it counts as mirrored.
                    area += (b.x - a.x) * (c.y - a.y) - (c.x - a.x) * (b.y - a.y);
                }
                return area >= 0;
            }
            catch { return true; }
        }

        // Cutout sails use 128x128 prefix sums of opaque pixels to centre the motif.
        // Results are cached per material texture, tiling, offset and cloth area.
        private static Fit Measure(Texture original, Vector2 scale, Vector2 offset, Rect cloth)
        {
            Fit fit = new Fit { Centre = cloth.center };
            if (!original) return fit;
            var key = original.GetInstanceID() + ":" + scale + ":" + offset + ":" + cloth;
            if (Fits.TryGetValue(key, out Fit cached)) return cached;
            // The active render target is saved so that finally can restore it.
            RenderTexture previous = RenderTexture.active, temp = RenderTexture.GetTemporary(128, 128, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Texture2D alpha = new Texture2D(128, 128, TextureFormat.RGBA32, false, false);
            try
            {
                // Samples only the cloth part of the original texture, under the material's tiling
                // and offset, into a 128x128 target.
                Graphics.Blit(original, temp, Vector2.Scale(cloth.size, scale), Vector2.Scale(cloth.min, scale) + offset);
                RenderTexture.active = temp; alpha.ReadPixels(new Rect(0, 0, 128, 128), 0, 0);
                var pixels = alpha.GetPixels32(); int[] sum = new int[129 * 129];
                for (int y = 0; y < 128; y++)
                {
                    int row = 0;
                    for (int x = 0; x < 128; x++)
                    {
                        bool solid = pixels[y * 128 + x].a >= 128; if (!solid) fit.Cutout = true;
                        // Builds a summed-area table with a zero first row and column: entry (y+1,
                        // x+1) counts the opaque pixels in rows 0..y and columns 0..x.
                        row += solid ? 1 : 0; sum[(y + 1) * 129 + x + 1] = sum[y * 129 + x + 1] + row;
                    }
                }
                if (fit.Cutout)
                {
                    // Pick the fixed-size square with the most opaque pixels, nearest the centre on ties.
                    int size = Mathf.RoundToInt(84.48f); int bestArea = -1; float bestDistance = float.MaxValue;
                    // The size is 84, so top-left corners run from 0 to 44 on each axis, giving
                    // 2025 candidate squares.
                    for (int y0 = 0; y0 + size <= 128; y0++)
                    {
                        for (int x0 = 0; x0 + size <= 128; x0++)
                        {
                            // Inclusion-exclusion over four table corners gives the square's
                            // opaque count.
                            int opaque = sum[(y0 + size) * 129 + x0 + size] - sum[y0 * 129 + x0 + size] - sum[(y0 + size) * 129 + x0] + sum[y0 * 129 + x0];
                            // Squared distance from the square's centre to the image centre at
                            // 64,64.
                            float distance = (x0 + size / 2f - 64f) * (x0 + size / 2f - 64f) + (y0 + size / 2f - 64f) * (y0 + size / 2f - 64f);
                            if (opaque < bestArea || (opaque == bestArea && distance >= bestDistance)) continue;
                            // Converts the pixel centre to cloth UV. For example, x0 = 22 gives
                            // (22 + 42) / 128 = 0.5, the middle of the cloth's width.
                            bestArea = opaque; bestDistance = distance; fit.Centre = cloth.min + Vector2.Scale(cloth.size, new Vector2((x0 + size / 2f) / 128f, (y0 + size / 2f) / 128f));
                        }
                    }
                }
            }
            finally
            {
                RenderTexture.active = previous; RenderTexture.ReleaseTemporary(temp); UnityEngine.Object.Destroy(alpha);
            }
            // Results without cutouts are cached too; their Centre stays at the cloth centre.
            Fits[key] = fit;
            return fit;
        }

        private static Texture2D Bake(string design, Texture2D source, Rect cloth, bool flip, Texture original, Vector2 scale, Vector2 offset)
        {
            string key = design + ":" + flip + ":" + cloth + ":" + (original ? original.GetInstanceID() : 0) + ":" + scale + ":" + offset;
            // The second test skips entries whose texture has been destroyed.
            if (Baked.TryGetValue(key, out Texture2D cached) && cached) return cached;
            Fit fit = Measure(original, scale, offset, cloth);
            // The source is divided by the cloth fraction so the cloth keeps the source
            // resolution, then rounded to a multiple of 4 and clamped to 256–2048. For example,
            // 1024 / 0.97 / 4 ≈ 263.9, which rounds to 264 × 4 = 1056.
            int width = Mathf.Clamp(Mathf.RoundToInt(source.width / cloth.width / 4f) * 4, 256, 2048);
            int height = Mathf.Clamp(Mathf.RoundToInt(source.height / cloth.height / 4f) * 4, 256, 2048);
            RenderTexture previous = RenderTexture.active;
            TextureWrapMode wrap = source.wrapMode;
            RenderTexture temp = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Texture2D alpha = null;
            try
            {
                // Mirror wrap fills samples beyond the source edges; finally restores the mode.
                // The blit maps output u to (u - Centre.x) / cloth.width + 0.5, so the source
                // centre lands on Fit.Centre and the source spans the cloth. Flipping negates that
                // term.
                source.wrapMode = TextureWrapMode.Mirror;
                // Flipped faces mirror the image left-right.
                Graphics.Blit(source, temp, new Vector2((flip ? -1 : 1) / cloth.width, 1 / cloth.height),
                    new Vector2(flip ? .5f + fit.Centre.x / cloth.width : .5f - fit.Centre.x / cloth.width, .5f - fit.Centre.y / cloth.height));
                // Alpha is kept only for cutouts; the texture has mipmaps and is sRGB.
                RenderTexture.active = temp; var texture = new Texture2D(width, height, fit.Cutout ? TextureFormat.RGBA32 : TextureFormat.RGB24, true, false) { name = "clan_sail_" + design + (flip ? "_flipped" : "") };
                texture.filterMode = source.filterMode; texture.wrapMode = TextureWrapMode.Clamp;
                texture.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                if (fit.Cutout)
                {
                    // Take the alpha shape from the original sail texture with its own tiling and offset.
                    Graphics.Blit(original, temp, scale, offset); RenderTexture.active = temp;
                    // The original is blitted under its own tiling, and the baked texture is used
                    // with scale one and offset zero, so its pixels line up with the sail's own
                    // alpha.
                    alpha = new Texture2D(width, height, TextureFormat.RGBA32, false, false); alpha.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                    // Copies only the alpha channel; both arrays hold width × height pixels.
                    var colour = alpha.GetPixels32(); var pixels = texture.GetPixels32(); for (int i = 0; i < pixels.Length; i++) pixels[i].a = colour[i].a; texture.SetPixels32(pixels);
                }
                // Builds mipmaps, compresses, then uploads without keeping a readable copy.
                texture.Apply(true, false); texture.Compress(false); texture.Apply(false, true);
                Baked[key] = texture;
                return texture;
            }
            finally { source.wrapMode = wrap; RenderTexture.active = previous; RenderTexture.ReleaseTemporary(temp); if (alpha) UnityEngine.Object.Destroy(alpha); }
        }

        private void Apply(string design)
        {
            // While Headless is set, even a known design shows the original textures.
            bool available = Textures.TryGetValue(design, out Texture2D texture) && !ShieldStyleRegistry.Headless;
            if (!available && !Textures.ContainsKey(design)) design = Designs[0]; // stale roster sync
            current = design;
            for (int i = 0; i < materials.Count; i++)
            {
                Material material = materials[i];
                // A baking failure falls back to the original texture for that material only.
                try { material.mainTexture = available ? Bake(design, texture, cloths[i], flips[i], originals[i], originalScales[i], originalOffsets[i]) : originals[i]; }
                catch (Exception motifError) { Debug.LogWarning("ClanholdDecor: sail motif not applied: " + motifError.Message); material.mainTexture = originals[i]; }
                // A baked texture covers the whole UV range, so tiling is reset; the originals get
                // their own tiling back.
                bool generated = material.mainTexture != originals[i];
                material.mainTextureScale = generated ? Vector2.one : originalScales[i];
                material.mainTextureOffset = generated ? Vector2.zero : originalOffsets[i];
            }
        }
        /// <summary>
        /// Only the material copies are destroyed here; the shared baked textures stay cached.
        /// </summary>
        private void OnDestroy() { foreach (var m in materials) if (m) UnityEngine.Object.Destroy(m); }
    }

    // Interaction point that cycles the sail design; the alternate key steps backwards.
    public sealed class ShipSailHandle : MonoBehaviour, Interactable, Hoverable
    {
        public ShipSailSelector Controller;
        /// <summary>
        /// Held use does nothing; the alternate key steps backwards.
        /// </summary>
        public bool Interact(Humanoid human, bool hold, bool alt) { return !hold && Controller && Controller.Request(human, alt); }
        public bool UseItem(Humanoid human, ItemDrop.ItemData item) { return false; }
        public string GetHoverName() { return Localization.instance.Localize("$clan_sail_change"); }
        public string GetHoverText()
        {
            // CurrentName yields a $clan_sail_ token, so it is localised together with the rest of
            // the text.
            return Localization.instance.Localize("$clan_sail_change: " + (Controller ? Controller.CurrentName : "") +
                "\n[<color=yellow><b>$KEY_Use</b></color>] $clan_sail_next" + "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $clan_sail_previous");
        }
        public float GetHoverOffset() { return 0f; }
    }
}
