// Stand-in for the engine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, cloning, life cycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    public class UnityException : Exception { public UnityException(string message) : base(message) { } }
    public enum PrimitiveType { Cube = 3 }

    public class Object
    {
        static int next;
        [NonSerialized] readonly int id = ++next;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override string ToString() => name;
        internal virtual Object CloneAsset() { var c = (Object)MemberwiseClone(); Cloner.Fresh(c); return c; }
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Unity places the clone before its Awake and OnEnable run; here the clone wakes first
            // and is moved only afterwards, so those messages see the source's position and
            // rotation.
            var c = Instantiate(original, null, false);
            var t = c is GameObject g ? g.transform : ((Component)(Object)c).transform;
            t.position = position; t.rotation = rotation;
            return c;
        }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original is not GameObject && original is not Component)
            { var a = original.CloneAsset(); a.name = original.name + "(Clone)"; return (T)a; }
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var clone = Cloner.Tree(source, map);
            clone.name = source.name + "(Clone)";
            Cloner.Fields(map);
            if (parent) clone.transform.SetParent(parent, worldPositionStays);
            else clone.Wake();
            return (T)map[original];
        }
        /// <summary>
        /// Unity defers Destroy to the end of the frame and honours the delay t; this stub ignores
        /// t and destroys at once.
        /// </summary>
        public static void Destroy(Object o, float t = 0) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            // Unity refuses to destroy a Transform component; this stub has no such check and
            // would remove it like any other component.
            if (o is GameObject g) { g.Kill(); g.transform.parent0?.children.Remove(g.transform); g.transform.parent0 = null; }
            else if (o is Component c) { c.gameObject.components.Remove(c); c.Kill(); }
            else o.destroyed = true;
        }
    }

    // Copies objects as the engine serialises them (see CONTRACT: stand-in classes copy every field not marked
    // [NonSerialized]; other classes public or [SerializeField] fields only).
    static class Cloner
    {
        static readonly Assembly Own = typeof(Object).Assembly;
        static readonly MethodInfo Memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo Id = typeof(Object).GetField("id", BindingFlags.Instance | BindingFlags.NonPublic);
        static int fresh = 1 << 24;
        internal static void Fresh(Object o) { Id.SetValue(o, ++fresh); o.destroyed = false; }

        internal static GameObject Tree(GameObject source, Dictionary<Object, Object> map)
        {
            var g = new GameObject(source.name, true) { tag = source.tag, layer = source.layer, activeSelf0 = source.activeSelf };
            map[source] = g;
            foreach (var c in source.components)
            {
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.gameObject = g; g.components.Add(n); map[c] = n;
                if (n is Transform t) g.transform = t;
            }
            foreach (var child in source.transform.children) Tree(child.gameObject, map).transform.Attach(g.transform);
            return g;
        }

        internal static void Fields(Dictionary<Object, Object> map)
        {
            foreach (var (from, to) in map.ToArray())
                if (from is Component) Copy(from, to, map, true);
        }

        static void Copy(object from, object to, Dictionary<Object, Object> map, bool unity)
        {
            for (var t = from.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (unity && t.Assembly != Own && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    f.SetValue(to, Value(f.GetValue(from), map));
                }
        }

        static object Value(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var c) ? c : o;
                case Delegate: return null;
                case Array a:
                    var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) copy.SetValue(Value(a.GetValue(i), map), i);
                    return copy;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l) list.Add(Value(e, map));
                    return list;
            }
            var type = v.GetType();
            if (type.IsClass && type != typeof(string) && type.IsSerializable && !(type.Namespace ?? "").StartsWith("System"))
            { var n = Memberwise.Invoke(v, null); Copy(v, n, map, false); return n; }
            return v;
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new();
        [NonSerialized] internal bool activeSelf0 = true;
        public string tag = "Untagged";
        public int layer;
        public Transform transform { get; internal set; }
        internal GameObject(string name, bool bare) { this.name = name; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this; this.components.Add(transform);
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        /// <summary>
        /// Unity builds the requested primitive; this stub ignores the type and always gives a cube
        /// with a box collider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject("Cube", typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider));
            g.GetComponent<MeshFilter>().sharedMesh = Mesh.Cube();
            g.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            return g;
        }
        public bool activeSelf => activeSelf0;
        public bool activeInHierarchy => activeSelf0 && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (value == activeSelf0) return;
            activeSelf0 = value;
            Wake();
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this; components.Add(c);
            Wake();
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject g) { if (!includeInactive && !g.activeInHierarchy) return; found.AddRange(g.GetComponents<T>()); foreach (var c in g.transform.children) Walk(c.gameObject); }
            Walk(this);
            return found.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        // Runs Awake/OnEnable/OnDisable on this hierarchy's behaviours as its active state now requires.
        internal void Wake()
        {
            foreach (var b in GetComponentsInChildren<MonoBehaviour>(true)) b.Sync();
        }
        internal void Kill()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.Kill();
            foreach (var c in components.ToArray()) c.Kill();
            destroyed = true;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject gameObject0;
        public GameObject gameObject { get => gameObject0; internal set => gameObject0 = value; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        internal virtual void Kill() => destroyed = true;
    }

    public class Behaviour : Component
    {
        [NonSerialized] bool enabled0 = true;
        public bool enabled { get => enabled0; set { enabled0 = value; (this as MonoBehaviour)?.Sync(); } }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, on, started;
        internal void Sync()
        {
            if (destroyed || !gameObject.activeInHierarchy) { if (on) { on = false; Engine.Call(this, "OnDisable"); } return; }
            if (!awoken) { awoken = true; Engine.Live.Add(this); Engine.Call(this, "Awake"); }
            if (enabled && !on) { on = true; Engine.Call(this, "OnEnable"); }
            else if (!enabled && on) { on = false; Engine.Call(this, "OnDisable"); }
        }
        internal override void Kill()
        {
            if (on) { on = false; Engine.Call(this, "OnDisable"); }
            if (awoken) Engine.Call(this, "OnDestroy");
            Engine.Live.Remove(this); Engine.Timers.RemoveAll(t => t.Owner == this);
            destroyed = true;
        }
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            Engine.Timers.Add(new Engine.Timer { Owner = this, Method = methodName, Next = Time.time + time, Rate = repeatRate });
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    // Stand-in only: the prefab root, frames and the life-cycle calls.
    public static class Engine
    {
        public const float Step = .1f;
        internal static readonly List<MonoBehaviour> Live = new();
        internal static readonly List<Timer> Timers = new();
        internal sealed class Timer { public MonoBehaviour Owner; public string Method; public float Next, Rate; }
        static Transform prefabRoot;
        public static Transform PrefabRoot
        {
            get
            {
                if (!prefabRoot) { var g = new GameObject("[prefabs]"); g.SetActive(false); prefabRoot = g.transform; }
                return prefabRoot;
            }
        }
        public static GameObject NewPrefab(string name) { var g = new GameObject(name); g.transform.SetParent(PrefabRoot, false); return g; }
        public static void Frame(int frames = 1)
        {
            for (int n = 0; n < frames; n++)
            {
                Time.time += Step;
                foreach (var b in Live.ToArray()) if (b.on && !b.started) { b.started = true; Call(b, "Start"); }
                foreach (var b in Live.ToArray()) if (b.on && b.started) Call(b, "Update");
                foreach (var t in Timers.ToArray())
                    if (t.Owner.on && Time.time >= t.Next - 1e-4f) { t.Next += t.Rate; Call(t.Owner, t.Method); }
                foreach (var b in Live.ToArray()) if (b.on && b.started) Call(b, "LateUpdate");
            }
        }
        internal static void Call(object target, string method)
        {
            for (var t = target.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (m == null) continue;
                // The engine logs an exception thrown by a message and carries on.
                try { m.Invoke(target, null); }
                catch (TargetInvocationException e) { Debug.LogError(e.InnerException?.ToString()); }
                return;
            }
        }
    }
}
