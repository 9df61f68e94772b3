// Stand-in for the engine's AssetBundle: reads the plug-in's placeholder bundle (JSON, see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        JsonElement textures, prefabs;
        readonly Dictionary<string, Texture2D> loaded = new();
        /// <summary>
        /// Unity reads a binary bundle; this stub parses a JSON file and returns null on any
        /// exception, such as a missing file or a missing textures or prefabs key.
        /// </summary>
        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                var root = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
                return new AssetBundle { name = Path.GetFileName(path), textures = root.GetProperty("textures"), prefabs = root.GetProperty("prefabs") };
            }
            catch (Exception) { return null; }
        }
        // A prefab comes fresh under the inactive prefab root; a texture is loaded once and is not readable.
        public T LoadAsset<T>(string path) where T : Object
        {
            // Unity returns the same prefab asset on each call; here every call builds a new
            // hierarchy.
            if (typeof(T) == typeof(GameObject) && prefabs.TryGetProperty(path, out var p))
            {
                var g = Node(p, Path.GetFileNameWithoutExtension(path));
                g.transform.SetParent(Engine.PrefabRoot, false);
                return (T)(Object)g;
            }
            if (typeof(T) == typeof(Texture2D) && textures.TryGetProperty(path, out var t))
            {
                if (!loaded.TryGetValue(path, out var texture))
                {
                    var size = t.GetProperty("size").EnumerateArray().Select(e => e.GetInt32()).ToArray();
                    var fill = Convert.FromHexString(t.GetProperty("fill").GetString().TrimStart('#'));
                    texture = Texture2D.Filled(size[0], size[1], new Color32(fill[0], fill[1], fill[2], fill.Length > 3 ? fill[3] : (byte)255));
                    if (t.TryGetProperty("pixels", out var raw))
                    {
                        var bytes = Convert.FromBase64String(raw.GetString());
                        texture.SetPixels32(Enumerable.Range(0, bytes.Length / 4).Select(i => new Color32(bytes[i * 4], bytes[i * 4 + 1], bytes[i * 4 + 2], bytes[i * 4 + 3])).ToArray());
                    }
                    texture.name = Path.GetFileNameWithoutExtension(path);
                    texture.MakeUnreadable();
                    loaded[path] = texture;
                }
                return (T)(Object)texture;
            }
            return null;
        }
        // A node: name, pos, rot (euler degrees), scale, materials (names; gives a cube mesh renderer), children.
        static GameObject Node(JsonElement e, string name)
        {
            var g = new GameObject(e.TryGetProperty("name", out var n) ? n.GetString() : name);
            Vector3 V(string key, Vector3 fallback) => e.TryGetProperty(key, out var a) ? new Vector3(a[0].GetSingle(), a[1].GetSingle(), a[2].GetSingle()) : fallback;
            g.transform.localPosition = V("pos", Vector3.zero);
            g.transform.localRotation = Quaternion.Euler(V("rot", Vector3.zero));
            g.transform.localScale = V("scale", Vector3.one);
            if (e.TryGetProperty("materials", out var m))
            {
                g.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube();
                g.AddComponent<MeshRenderer>().sharedMaterials = m.EnumerateArray().Select(x => new Material(Shader.Find("Standard")) { name = x.GetString() }).ToArray();
            }
            if (e.TryGetProperty("children", out var c))
                foreach (var child in c.EnumerateArray()) Node(child, "").transform.SetParent(g.transform, false);
            return g;
        }
    }
}
