/*
 * Registers optional sail designs for two native ship prefabs and puts a small wooden plaque on
 * each such ship when it starts. Register loads every non-original sail texture from the asset
 * bundle, adds German and English strings, then patches Ship.Start. Any failure along the way is
 * logged and leaves ships untouched. The postfix adds a ShipSailSelector and a ShipSailHandle on
 * the plaque, linking them both ways, and restores the rigidbody's mass properties afterward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ClanholdDecor;

/// <summary>Adds a sail design plaque to native ships; the ship itself remains vanilla.</summary>
internal static class NativeShipCustomization
{
    /// <summary>
    /// Maps prefab name to the plaque's local position; only these prefabs get a plaque.
    /// </summary>
    private static readonly Dictionary<string, Vector3> SailPlaques = new Dictionary<string, Vector3>
    {
        ["VikingShip"] = new Vector3(-0.26f, 1.38f, -0.13f),
        ["VikingShip_Ashlands"] = new Vector3(-0.20f, 2.6f, -0.45f),
    };
    private static ManualLogSource log;
    private static Harmony harmony;

    internal static void Register(AssetBundle bundle, ManualLogSource logger)
    {
        // Once harmony is assigned, further calls do nothing; a failure before that leaves it
        // null, so a later call can retry.
        if (harmony != null)
        {
            return;
        }
        log = logger;
        try
        {
            // The first design is skipped because its name entry is the original sail and needs no
            // texture. A missing texture throws and aborts registration, so no ship is patched.
            foreach (string design in ShipSailSelector.Designs.Skip(1))
            {
                var texture = bundle.LoadAsset<Texture2D>("assets/textures/sails/" + design + ".png");
                if (!texture)
                {
                    throw new Exception("Sail texture missing: " + design);
                }
                ShipSailSelector.Textures[design] = texture;
            }
            // Localize runs inside the try, so a name table shorter than Designs also aborts
            // before the patch.
            Localize();
            harmony = new Harmony("quadatix.clanholddecor.native-ship-cosmetics");
            harmony.Patch(AccessTools.Method(typeof(Ship), "Start"), postfix: new HarmonyMethod(typeof(NativeShipCustomization), nameof(AfterShipStart)));
            log.LogInfo("CLANHOLD_NATIVE_SHIP_READY: sails for VikingShip and VikingShip_Ashlands; " + ShipSailSelector.Textures.Count + " optional sails; no custom ship or gangplank");
        }
        catch (Exception error)
        {
            log.LogError("Native ship cosmetics unavailable: " + error);
        }
    }

    private static void AfterShipStart(Ship __instance)
    {
        string prefabName = Utils.GetPrefabName(__instance.gameObject);
        // Ships that already carry a selector are skipped, so a repeated Start adds no second
        // plaque.
        if (!SailPlaques.TryGetValue(prefabName, out Vector3 plaquePosition) || __instance.GetComponent<ShipSailSelector>())
        {
            return;
        }
        ZNetView netView = __instance.GetComponent<ZNetView>();
        if (!netView || !netView.IsValid())
        {
            return;
        }
        try
        {
            GameObject instance = __instance.gameObject;
            // Adding the plaque's collider under the rigidbody makes Unity recompute centre of
            // mass and inertia. The saved values are written back below so the ship handles as
            // before.
            var rb = instance.GetComponent<Rigidbody>();
            Vector3 mass = rb.centerOfMass;
            Vector3 inertia = rb.inertiaTensor;
            Quaternion inertiaRotation = rb.inertiaTensorRotation;
            // The plaque reuses the skull head's material, else a mast renderer's, else the first
            // renderer with any material. If none exists, First throws and the catch logs it.
            Transform skull = instance.transform.Find("ship/visual/hull_new/skull_head");
            Renderer source = skull ? skull.GetComponent<Renderer>() : null;
            if (!source && __instance.m_mastObject)
            {
                source = __instance.m_mastObject.GetComponentsInChildren<MeshRenderer>(false)
                    .FirstOrDefault(r => r.name.StartsWith("mast", StringComparison.OrdinalIgnoreCase));
            }
            if (!source)
            {
                source = instance.GetComponentsInChildren<MeshRenderer>(false).First(r => r.sharedMaterial);
            }
            Material wood = source.sharedMaterial;
            var selector = instance.AddComponent<ShipSailSelector>();
            var sailControl = Plaque(instance.transform, "clan_sail_plaque", plaquePosition, wood);
            sailControl.AddComponent<ShipSailHandle>().Controller = selector;
            selector.Handle = sailControl.transform;
            rb.centerOfMass = mass;
            rb.inertiaTensor = inertia;
            rb.inertiaTensorRotation = inertiaRotation;
        }
        catch (Exception error)
        {
            log.LogError("Could not attach native ship cosmetics to " + prefabName + ": " + error);
        }
    }

    private static GameObject Plaque(Transform parent, string name, Vector3 position, Material wood)
    {
        var result = GameObject.CreatePrimitive(PrimitiveType.Cube);
        result.name = name;
        result.transform.SetParent(parent, false);
        result.transform.localPosition = position;
        result.transform.localScale = new Vector3(.22f, .31f, .08f);
        // The plaque sits on the non-solid layer, and an excludeLayers value of -1 excludes every
        // layer from contact with its collider.
        result.layer = LayerMask.NameToLayer("piece_nonsolid");
        result.GetComponent<Renderer>().sharedMaterial = wood;
        result.GetComponent<Collider>().excludeLayers = -1;
        return result;
    }

    private static void Localize()
    {
        var localization = LocalizationManager.Instance.GetLocalization();
        localization.AddTranslation("German", new Dictionary<string, string>
        {
            ["clan_sail_change"] = "Segelmotiv",
            ["clan_sail_next"] = "Nächstes Motiv",
            ["clan_sail_previous"] = "Vorheriges Motiv",
            ["clan_sail_retry"] = "Zum Segelgriff gehen und erneut versuchen.",
        });
        localization.AddTranslation("English", new Dictionary<string, string>
        {
            ["clan_sail_change"] = "Sail design",
            ["clan_sail_next"] = "Next design",
            ["clan_sail_previous"] = "Previous design",
            ["clan_sail_retry"] = "Move to the sail handle and try again.",
        });
        // Entries match Designs by index; both arrays hold 22 names, and Designs must not be
        // longer.
        var german = new[] { "Original", "EldeVel – Drachenstreifen", "Yggdrasil – Weltenbaum", "Jörmungandr – Midgardschlange", "Rabenflug", "Thor – Mjölnir", "Odin – Allvater", "EldeVel – Glutschwingen", "EldeVel – Sturmwappen", "Mondwolf", "Bergziege", "Farnhain", "Distelkrone", "Pilzwald", "Geweihkrone", "Krakenflut", "Sonnenschild", "Wildblumen", "Mondfalter", "Purpurkrähe", "Dodo", "Bärenwacht" };
        var english = new[] { "Original", "EldeVel – Dragon Stripes", "Yggdrasil – World Tree", "Jormungandr – World Serpent", "Raven Flight", "Thor – Mjolnir", "Odin – Allfather", "EldeVel – Ember Wings", "EldeVel – Storm Crest", "Moon Wolf", "Mountain Goat", "Fern Grove", "Thistle Crown", "Mushroom Wood", "Antler Crown", "Kraken Tide", "Sun Shield", "Wildflowers", "Moon Moth", "Purple Crow", "Dodo", "Bearwatch" };
        for (int i = 0; i < ShipSailSelector.Designs.Length; i++)
        {
            string key = "clan_sail_" + ShipSailSelector.Designs[i];
            localization.AddTranslation("German", new Dictionary<string, string> { [key] = german[i] });
            localization.AddTranslation("English", new Dictionary<string, string> { [key] = english[i] });
        }
    }
}
