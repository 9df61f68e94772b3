// One loaded world for every test: the stand-in game booted, the plug-in loaded by the Chainloader from the
// test's output folder (where the build copies it and its bundle) and OnVanillaPrefabsAvailable fired once.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClanholdDecor.Tests;

internal static class World
{
    internal static readonly string[] Log;

    static World()
    {
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
        StandIn.Boot(new string[0]);
        Chainloader.LoadPlugins(AppContext.BaseDirectory);
        PrefabManager.FireVanillaPrefabsAvailable();
        Log = ManualLogSource.Lines.ToArray();
    }

    internal static GameObject Prefab(string name) { _ = Log; return PrefabManager.Instance.GetPrefab(name); }

    // A live instance at the origin, after its first frames (Start has run).
    internal static GameObject Spawn(string name, Vector3 position = default)
    {
        _ = Log;
        var instance = StandIn.Spawn(name, position, Quaternion.identity);
        Engine.Frame(2);
        return instance;
    }

    internal static Player LocalPlayer(Vector3 position)
    {
        _ = Log;
        var player = Player.m_localPlayer ? Player.m_localPlayer : StandIn.SpawnPlayer(position);
        player.transform.position = position;
        return player;
    }
}
