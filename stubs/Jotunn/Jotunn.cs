// Stand-in for Jotunn (the modding library): prefab, piece, localization and render managers with their configs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute { public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { } }
}

namespace Jotunn.Configs
{
    public enum PieceUsages { Storage, Furniture }
    public class RequirementConfig
    {
        public string Item; public int Amount, AmountPerLevel; public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover) { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
    }
    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category, CraftingStation;
        public Sprite Icon;
        public RequirementConfig[] Requirements;
        public PieceUsages[] Usage;
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab; public Piece Piece; internal PieceConfig Config;
        /// <summary>
        /// The fixReference argument is ignored here, whereas Jotunn uses it to add a component
        /// that fixes the prefab's mock references.
        /// </summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig) { PiecePrefab = piecePrefab; Piece = piecePrefab ? piecePrefab.GetComponent<Piece>() : null; Config = pieceConfig; }
    }
    public class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Languages = new();
        public void AddTranslation(string language, Dictionary<string, string> entries)
        {
            if (!Languages.TryGetValue(language, out var table)) Languages[language] = table = new();
            foreach (var e in entries) table[e.Key] = e.Value;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();
        public static event Action OnVanillaPrefabsAvailable;
        public static void FireVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        public GameObject GetPrefab(string name) => ZNetScene.instance.GetPrefab(name);
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var source = GetPrefab(baseName);
            if (!source) return null;
            var clone = UnityEngine.Object.Instantiate(source, Engine.PrefabRoot, false);
            clone.name = name; ZNetScene.instance.m_prefabs.Add(clone);
            return clone;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new();
        readonly HashSet<string> added = new();
        readonly Dictionary<string, PieceTable> tables = new();
        public bool AddPiece(CustomPiece customPiece)
        {
            var prefab = customPiece.PiecePrefab; var piece = customPiece.Piece; var c = customPiece.Config;
            if (!prefab || !piece || !added.Add(prefab.name)) return false;
            piece.m_name = c.Name; piece.m_description = c.Description; piece.m_icon = c.Icon; piece.m_category = c.Category;
            var station = ZNetScene.instance.GetPrefab(c.CraftingStation);
            piece.m_craftingStation = station ? station.GetComponent<CraftingStation>() : null;
            piece.m_resources = c.Requirements.Select(r => new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(r.Item).GetComponent<ItemDrop>(),
                m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover }).ToArray();
            GetPieceTable(c.PieceTable).m_pieces.Add(prefab);
            return true;
        }
        /// <summary>
        /// Jotunn's GetPieceTable gives null for a name it cannot find; this stub instead makes and
        /// keeps a new, empty table under the prefab root for any unknown name.
        /// </summary>
        public PieceTable GetPieceTable(string name) => tables.TryGetValue(name, out var t) ? t : tables[name] = Engine.NewPrefab(name).AddComponent<PieceTable>();
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new();
        readonly CustomLocalization localization = new();
        public CustomLocalization GetLocalization() => localization;
        public bool TryTranslate(string language, string key, out string value)
        {
            value = null;
            return localization.Languages.TryGetValue(language, out var table) && table.TryGetValue(key, out value);
        }
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new();
        public class RenderRequest
        {
            public int Width = 128, Height = 128; public Quaternion Rotation; public bool UseCache = true; public float ParticleSimulationTime;
            public RenderRequest(GameObject target) { }
        }
        /// <summary>
        /// Jotunn renders the request's target into the sprite; this stub ignores the target,
        /// rotation, cache flag and particle time and returns a blank texture of the requested
        /// size.
        /// </summary>
        public Sprite Render(RenderRequest request) =>
            Sprite.Create(new Texture2D(request.Width, request.Height), new Rect(0, 0, request.Width, request.Height), new Vector2(.5f, .5f));
    }
}
