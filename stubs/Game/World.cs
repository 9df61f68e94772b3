// Stand-in for the game's pieces, containers, wards, items, equipment visuals, ship, characters, UI and localisation.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface TextReceiver { string GetText(); void SetText(string text); }

public class Piece : MonoBehaviour
{
    public string m_name = "", m_description = "", m_category;
    public Sprite m_icon;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public int m_comfort;
    /// <summary>
    /// Nothing here sets the creator, so every piece reports 0, which matches the player ID of 0
    /// that CheckAccess uses when there is no local player; the game's Piece.SetCreator stores the
    /// placing player's ID.
    /// </summary>
    [NonSerialized] long m_creator;
    public long GetCreator() => m_creator;
    [Serializable] public class Requirement { public ItemDrop m_resItem; public int m_amount = 1, m_amountPerLevel = 1; public bool m_recover = true; }
}
public class PieceTable : MonoBehaviour { public List<GameObject> m_pieces = new(); }
public class CraftingStation : MonoBehaviour { }
public class Sign : MonoBehaviour { public TextMeshProUGUI m_textWidget; }
public class Chair : MonoBehaviour { public string m_name = ""; public Transform m_attachPoint; public Vector3 m_detachOffset; public float m_useDistance = 2; }
[Serializable] public class DropTable { }

public class WearNTear : MonoBehaviour
{
    public GameObject m_new, m_worn, m_broken, m_wet, m_snow, m_snowWorn, m_snowBroken;
    public GameObject[] m_fragmentRoots = new GameObject[0];
    public List<Renderer> m_nonSolidRenderers = new();
    public bool m_supports = true, m_noSupportWear, m_noRoofWear = true;
    public Vector3 m_comOffset;
}

public class Container : MonoBehaviour, Interactable, Hoverable
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone, m_autoDestroyEmpty;
    public GameObject m_open, m_closed;
    public DropTable m_defaultItems = new();
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Here m_privacy is never consulted and success only toggles the open and closed objects;
        // the game's container also checks its privacy setting and shows the inventory panel.
        if (hold || m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) return false;
        SetInUse(true);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public void SetInUse(bool inUse) { if (m_open) m_open.SetActive(inUse); if (m_closed) m_closed.SetActive(!inUse); }
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
}

public class PrivateArea : MonoBehaviour
{
    static List<PrivateArea> m_allAreas = new();
    public float m_radius = 32;
    [NonSerialized] bool m_enabled = true;
    [NonSerialized] readonly List<long> m_permitted = new();
    void Awake() => m_allAreas.Add(this);
    void OnDestroy() => m_allAreas.Remove(this);
    bool IsEnabled() => m_enabled;
    bool IsInside(Vector3 point, float radius) => Vector3.Distance(transform.position, point) < m_radius + radius;
    bool IsPermitted(long playerID) => m_permitted.Contains(playerID);
    public void SetEnabled(bool enabled) => m_enabled = enabled;
    public void AddPermitted(long playerID) => m_permitted.Add(playerID);
    // Access where no enabled ward covers the point, or a covering one was made by or permits the local player.
    public static bool CheckAccess(Vector3 point, float radius = 0, bool flash = true, bool wardCheck = false)
    {
        // The flash and wardCheck arguments are ignored; in the game a denied check with flash set
        // also flashes the covering ward's shield.
        long me = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0;
        bool covered = false;
        foreach (var a in m_allAreas)
            if (a && a.IsEnabled() && a.IsInside(point, radius))
            {
                if (a.GetComponent<Piece>().GetCreator() == me || a.IsPermitted(me)) return true;
                covered = true;
            }
        return !covered;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();
    [Serializable] public class ItemData
    {
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        // Not serialisable, so instances share it with their prefab as in the game.
        public class SharedData { public int m_variants; public Sprite[] m_icons = new Sprite[0]; }
    }
}

public class ItemStyle : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(int style) { foreach (var m in GetComponent<Renderer>().sharedMaterials) m.SetFloat("_Style", style); }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> AttachArmor(int itemHash, int variant)
    {
        var list = new List<GameObject>();
        foreach (Transform c in ObjectDB.instance.GetItemPrefab(itemHash).transform)
            if (c.name.StartsWith("attach_skin", StringComparison.Ordinal)) list.Add(Attach(c, variant, transform));
        return list;
    }
    public GameObject AttachItem(int itemHash, int variant, Transform joint) => Attach(ObjectDB.instance.GetItemPrefab(itemHash).transform.Find("attach"), variant, joint);
    static GameObject Attach(Transform source, int variant, Transform joint)
    {
        var g = Instantiate(source.gameObject, joint, false);
        g.SetActive(true);
        foreach (var s in g.GetComponentsInChildren<ItemStyle>(true)) s.Setup(variant);
        return g;
    }
}

public class UITooltip : MonoBehaviour { public string m_text = ""; }

public class VariantDialog : MonoBehaviour
{
    public RectTransform m_listRoot;
    public float m_spacing = 70;
    public int m_gridWidth = 5;
    List<GameObject> m_elements = new();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(ItemDrop.ItemData item)
    {
        foreach (var e in m_elements) Destroy(e);
        m_elements.Clear();
        int n = item.m_shared.m_variants;
        for (int i = 0; i < n; i++)
        {
            var g = new GameObject("VariantElement", typeof(RectTransform));
            g.transform.SetParent(m_listRoot, false);
            var r = (RectTransform)g.transform;
            r.anchoredPosition = new Vector2(i % m_gridWidth * m_spacing, -(i / m_gridWidth) * m_spacing);
            r.sizeDelta = new Vector2(m_spacing, m_spacing);
            // The button gets no click handler and the tooltip no text, while the game's dialog
            // selects the clicked variant.
            g.AddComponent<Button>();
            g.AddComponent<Image>().sprite = item.m_shared.m_icons[i];
            g.AddComponent<UITooltip>();
            m_elements.Add(g);
        }
        m_listRoot.sizeDelta = new Vector2(m_gridWidth * m_spacing, (n + m_gridWidth - 1) / m_gridWidth * m_spacing);
    }
}

public class Ship : MonoBehaviour
{
    public GameObject m_mastObject;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }
}

public class Character : MonoBehaviour { }
public class Humanoid : Character { }
public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new();
    [NonSerialized] internal long m_playerID;
    void Awake() => s_players.Add(this);
    void OnDestroy() => s_players.Remove(this);
    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_playerID;
    public void Message(MessageHud.MessageType type, string msg)
    {
        // Messages are stored and printed with their localized text rather than shown on the HUD
        // as in the game.
        StandIn.Messages.Add(msg);
        Console.WriteLine("[Message " + type + "] " + Localization.instance.Localize(msg));
    }
    // As the player aiming at the object and pressing use.
    public bool Interact(GameObject go, bool hold, bool alt) => go.GetComponentInParent<Interactable>() is Interactable i && i.Interact(this, hold, alt);
}

public class MessageHud { public enum MessageType { TopLeft = 1, Center = 2 } }

public class TextInput
{
    public static TextInput instance;
    public TextReceiver m_receiver;
    public string m_topic;
    public void RequestText(TextReceiver sign, string topic, int charLimit) { m_receiver = sign; m_topic = topic; }
}

public class Localization
{
    public static Localization instance;
    string m_language = "English";
    public void SetLanguage(string language) => m_language = language;
    public string Localize(string text) => Regex.Replace(text, @"\$([A-Za-z0-9_]+)",
        m => LocalizationManager.Instance.TryTranslate(m_language, m.Groups[1].Value, out var v) ? v : m.Value);
}
