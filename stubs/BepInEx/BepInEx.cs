// Stand-in for BepInEx (the mod loader): plug-in base class, attributes, log sources and the Chainloader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute { public string Name; public BepInPlugin(string guid, string name, string version) { Name = name; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute { public BepInDependency(string guid, string minimumVersion) { } }
    public class PluginInfo { public BepInPlugin Metadata; public string Location; }
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; } = Bootstrap.Chainloader.loading;
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin() { Logger = new ManualLogSource(Info.Metadata.Name); }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public static readonly List<string> Lines = new();
        readonly string name;
        public ManualLogSource(string sourceName) { name = sourceName; }
        void Log(string level, object data) { var line = $"[{level,-7}:{name,10}] {data}"; Lines.Add(line); Console.Out.WriteLine(line); }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly List<BaseUnityPlugin> Plugins = new();
        internal static PluginInfo loading;
        static GameObject manager;
        public static void LoadPlugins(string folder)
        {
            manager ??= new GameObject("BepInEx_Manager");
            foreach (var file in Directory.GetFiles(folder, "*.dll"))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(file).GetTypes(); } catch { continue; }
                foreach (var type in types)
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (type.IsAbstract || meta == null || !type.IsSubclassOf(typeof(BaseUnityPlugin))) continue;
                    loading = new PluginInfo { Metadata = meta, Location = Path.GetFullPath(file) };
                    // Plugins load in file and type order, without the dependency sorting and
                    // duplicate-GUID checks that BepInEx performs.
                    Plugins.Add((BaseUnityPlugin)manager.AddComponent(type));
                }
            }
        }
    }
}
