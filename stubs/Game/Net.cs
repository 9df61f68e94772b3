// Stand-in for the game's network and prefab registries: ZNet, ZNetView, ZDO, ZNetScene, ObjectDB, Utils, GetStableHashCode.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZNet { public static ZNet instance; internal long m_uid; public long GetUID() => m_uid; }

public class ZDO
{
    readonly Dictionary<string, object> m_data = new();
    long m_owner;
    public string GetString(string key, string defaultValue = "") => m_data.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
    public int GetInt(string key, int defaultValue = 0) => m_data.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
    public void Set(string key, string value) => m_data[key] = value;
    public void Set(string key, int value) => m_data[key] = value;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;
    [NonSerialized] ZDO m_zdo;
    [NonSerialized] readonly Dictionary<string, Action<long, object[]>> m_rpc = new();
    void Awake() { m_zdo = new ZDO(); m_zdo.SetOwner(ZNet.instance.GetUID()); }
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid() && m_zdo.GetOwner() == ZNet.instance.GetUID();
    public ZDO GetZDO() => m_zdo;
    public void Register<T>(string name, Action<long, T> f) => m_rpc[name] = (s, a) => f(s, (T)a[0]);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_rpc[name] = (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]);
    public void InvokeRPC(string name, params object[] args) => InvokeRPC(m_zdo.GetOwner(), name, args);
    // The local peer is the only one, so a call reaches a handler only when it is addressed to it.
    public void InvokeRPC(long target, string name, params object[] args)
    {
        long me = ZNet.instance.GetUID();
        if ((target == Everybody || target == me) && m_rpc.TryGetValue(name, out var f)) f(me, args);
    }
}

public class ZNetScene
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);
}

public class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p && p.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(p => p && p.name.GetStableHashCode() == hash);
}

public static class Utils
{
    public static string GetPrefabName(GameObject go) { var n = go.name; int i = n.IndexOf("(Clone)", StringComparison.Ordinal); return i < 0 ? n : n.Substring(0, i); }
}

/// <summary>
/// The hash below differs from the game's own GetStableHashCode, so the values it gives will not
/// match the game's for the same string.
/// </summary>
public static class StringExtensionMethods
{
    // FNV-1a: the same value for the same string in every process.
    public static int GetStableHashCode(this string s) { uint h = 2166136261; foreach (char c in s) h = (h ^ c) * 16777619; return (int)h; }
}
