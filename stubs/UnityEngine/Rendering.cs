// Stand-in for the engine's textures, materials, meshes, renderers, physics components and device queries.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering { public enum GraphicsDeviceType { Null = 4, Vulkan = 21 } }

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT5 = 12 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public static class SystemInfo
    {
        // Null on a dedicated server (-nographics); tests may set it.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } =
            Environment.GetCommandLineArgs().Contains("-nographics") ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
    }

    public static class Application
    {
        /// <summary>
        /// Any OS other than Linux, macOS included, reports WindowsPlayer here, where Unity reports
        /// the actual player platform.
        /// </summary>
        public static RuntimePlatform platform => OperatingSystem.IsLinux() ? RuntimePlatform.LinuxPlayer : RuntimePlatform.WindowsPlayer;
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine("[Info   :Unity] " + m);
        public static void LogWarning(object m) => Console.WriteLine("[Warning:Unity] " + m);
        public static void LogError(object m) => Console.WriteLine("[Error  :Unity] " + m);
    }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
        internal Color32[] data;
        // Nearest texel at uv under the texture's wrap mode, readable or not, as the GPU samples it.
        internal Color32 Sample(float u, float v) => data[Wrap(v, height) * width + Wrap(u, width)];
        int Wrap(float t, int size)
        {
            if (wrapMode == TextureWrapMode.Repeat) t -= MathF.Floor(t);
            else if (wrapMode == TextureWrapMode.Mirror) { t -= 2 * MathF.Floor(t / 2); if (t > 1) t = 2 - t; }
            return Math.Clamp((int)MathF.Floor(t * size), 0, size - 1);
        }
        internal override Object CloneAsset() { var c = (Texture)base.CloneAsset(); c.data = (Color32[])data.Clone(); return c; }
    }

    public sealed class Texture2D : Texture
    {
        public TextureFormat format;
        public bool isReadable { get; private set; } = true;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false)
        { this.width = width; this.height = height; this.format = format; data = new Color32[width * height]; }
        // Stand-in only: a texture of one colour.
        public static Texture2D Filled(int width, int height, Color32 colour)
        { var t = new Texture2D(width, height); Array.Fill(t.data, colour); return t; }
        Color32[] Readable() => isReadable ? data : throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        public Color32[] GetPixels32() => (Color32[])Readable().Clone();
        public Color GetPixel(int x, int y) => Readable()[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixels32(Color32[] pixels) { Array.Copy(pixels, Readable(), data.Length); Opaque(); }
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // With no active RenderTexture this throws NullReferenceException at the first copied
            // texel, where Unity reads from the screen instead.
            var from = RenderTexture.active; Readable();
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    data[(destY + y) * width + destX + x] = from.data[((int)source.y + y) * from.width + (int)source.x + x];
            Opaque();
        }
        // A format without alpha reads back opaque.
        void Opaque() { if (format == TextureFormat.RGB24) for (int i = 0; i < data.Length; i++) data[i].a = 255; }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { Readable(); if (makeNoLongerReadable) isReadable = false; }
        /// <summary>
        /// Only the format field changes. The pixels stay exact, unlike Unity's lossy DXT
        /// compression.
        /// </summary>
        public void Compress(bool highQuality) { Readable(); if (format == TextureFormat.RGBA32) format = TextureFormat.DXT5; }
        internal void MakeUnreadable() => isReadable = false;
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active;
        public static RenderTexture GetTemporary(int width, int height, int depth = 0, RenderTextureFormat format = RenderTextureFormat.ARGB32, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
            => new() { width = width, height = height, data = new Color32[width * height] };
        public static void ReleaseTemporary(RenderTexture t) => t.destroyed = true;
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
        // Samples the source at each target pixel centre's uv * scale + offset.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.data[y * dest.width + x] = source.Sample((x + .5f) / dest.width * scale.x + offset.x, (y + .5f) / dest.height * scale.y + offset.y);
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, rect = rect, name = texture.name };
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader with that name, where Unity returns null for a name it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public sealed class Material : Object
    {
        public Shader shader;
        Dictionary<string, object> values = new();
        Dictionary<string, (Vector2 scale, Vector2 offset)> tiling = new();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; Copy(source); }
        void Copy(Material source) { values = new(source.values); tiling = new(source.tiling); }
        internal override Object CloneAsset() { var c = (Material)base.CloneAsset(); c.Copy(this); return c; }
        /// <summary>
        /// True only for properties set on this material, where Unity answers for every property
        /// the shader declares.
        /// </summary>
        public bool HasProperty(string p) => values.ContainsKey(p);
        public void SetFloat(string p, float v) => values[p] = v;
        public float GetFloat(string p) => values.TryGetValue(p, out var v) && v is float f ? f : 0;
        public void SetColor(string p, Color v) => values[p] = v;
        public Color GetColor(string p) => values.TryGetValue(p, out var v) && v is Color c ? c : default;
        public void SetTexture(string p, Texture t) { values[p] = t; if (!tiling.ContainsKey(p)) tiling[p] = (Vector2.one, Vector2.zero); }
        public Texture GetTexture(string p) => values.TryGetValue(p, out var v) ? v as Texture : null;
        /// <summary>
        /// Lists only textures set through SetTexture, not every texture property the shader
        /// declares as in Unity.
        /// </summary>
        public string[] GetTexturePropertyNames() => tiling.Keys.ToArray();
        public void SetTextureScale(string p, Vector2 v) => tiling[p] = (v, GetTextureOffset(p));
        public void SetTextureOffset(string p, Vector2 v) => tiling[p] = (GetTextureScale(p), v);
        public Vector2 GetTextureScale(string p) => tiling.TryGetValue(p, out var t) ? t.scale : Vector2.one;
        public Vector2 GetTextureOffset(string p) => tiling.TryGetValue(p, out var t) ? t.offset : Vector2.zero;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    }

    public sealed class Mesh : Object
    {
        Vector3[] vertices0 = new Vector3[0];
        Vector2[] uv0 = new Vector2[0];
        List<int[]> submeshes = new() { new int[0] };
        Matrix4x4[] bindposes0 = new Matrix4x4[0];
        public bool isReadable { get; private set; } = true;
        public Bounds bounds;
        T[] Read<T>(T[] a) => isReadable ? (T[])a.Clone() : new T[0];
        public Vector3[] vertices { get => Read(vertices0); set { vertices0 = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector2[] uv { get => Read(uv0); set => uv0 = (Vector2[])value.Clone(); }
        public int[] triangles { get => Read(submeshes.SelectMany(s => s).ToArray()); set => submeshes = new() { (int[])value.Clone() }; }
        public Matrix4x4[] bindposes { get => Read(bindposes0); set => bindposes0 = (Matrix4x4[])value.Clone(); }
        public int subMeshCount => submeshes.Count;
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetTriangles(List<int> t, int submesh)
        {
            while (submeshes.Count <= submesh) submeshes.Add(new int[0]);
            submeshes[submesh] = t.ToArray();
        }
        /// <summary>
        /// Empty, so normals and tangents are never computed, unlike Unity.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }
        public void RecalculateBounds()
        {
            if (vertices0.Length == 0) { bounds = default; return; }
            Vector3 lo = vertices0[0], hi = vertices0[0];
            foreach (var v in vertices0) { lo = new(Math.Min(lo.x, v.x), Math.Min(lo.y, v.y), Math.Min(lo.z, v.z)); hi = new(Math.Max(hi.x, v.x), Math.Max(hi.y, v.y), Math.Max(hi.z, v.z)); }
            bounds = new Bounds((lo + hi) * .5f, hi - lo);
        }
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
        internal override Object CloneAsset()
        {
            var c = (Mesh)base.CloneAsset();
            c.vertices0 = (Vector3[])vertices0.Clone(); c.uv0 = (Vector2[])uv0.Clone(); c.bindposes0 = (Matrix4x4[])bindposes0.Clone();
            c.submeshes = submeshes.Select(s => (int[])s.Clone()).ToList();
            return c;
        }
        internal static Mesh Cube()
        {
            var m = new Mesh { name = "Cube" };
            m.vertices = new[] { new Vector3(-.5f, -.5f, -.5f), new Vector3(.5f, -.5f, -.5f), new Vector3(.5f, .5f, -.5f), new Vector3(-.5f, .5f, -.5f), new Vector3(-.5f, -.5f, .5f), new Vector3(.5f, -.5f, .5f), new Vector3(.5f, .5f, .5f), new Vector3(-.5f, .5f, .5f) };
            m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1), new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            m.triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 6, 2, 3, 7, 6, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5 };
            return m;
        }
    }

    public class Renderer : Component
    {
        Material[] materials0 = new Material[0];
        public Material[] sharedMaterials { get => (Material[])materials0.Clone(); set => materials0 = (Material[])value.Clone(); }
        public Material sharedMaterial { get => materials0.FirstOrDefault(); set => materials0 = new[] { value }; }
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; public Transform[] bones = new Transform[0]; }
    public sealed class MeshFilter : Component { public Mesh sharedMesh; }
    public class Collider : Component { public LayerMask excludeLayers; }
    public sealed class BoxCollider : Collider { public Vector3 center, size = Vector3.one; }
    public sealed class MeshCollider : Collider { public Mesh sharedMesh; public bool convex; }
    public sealed class LODGroup : Component { }
    public sealed class Animator : Behaviour { }
    public sealed class Rigidbody : Component { public Vector3 centerOfMass, inertiaTensor = Vector3.one; public Quaternion inertiaTensorRotation = Quaternion.identity; }
    public sealed class Canvas : Behaviour { public RenderMode renderMode; }
}
