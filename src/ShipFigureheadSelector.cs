/*
 * Lets a player at the figurehead handle cycle a ship's figurehead mesh through a fixed list, with
 * the ship's owner approving each change against a revision counter stored in the view's ZDO. The
 * handle passes interactions to the selector, which sends the owner the next design and the
 * revision this client last saw. The owner checks the player, distance, design and revision, then
 * stores the design, increments the revision and replies. Every client compares the stored design
 * each frame and swaps the mesh on all three hull variants when it differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ClanholdDecor
{
public sealed class ShipFigureheadSelector : MonoBehaviour
{
    private const string Key = "clanhold_figurehead_v1", Revision = "clanhold_figurehead_revision_v1";
    private const string Rpc = "Clanhold_SetFigurehead", Reply = "Clanhold_SetFigureheadReply";
    internal static readonly string[] Designs = { "vanilla", "dragon", "wolf", "serpent", "dodo", "bear" };
    internal static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
    public Transform Handle;
    public string CurrentName { get { return "$clan_head_" + current; } }
    private sealed class Slot
    {
        public MeshFilter Filter;
        public Mesh Mesh;
        public Vector3 Position, Scale;
        public Quaternion Rotation;
    }

    private readonly List<Slot> slots = new List<Slot>();
    private ZNetView view;
    private string current = "vanilla";
    private bool ready;

    private void Start()
    {
        view = GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return;
        // All three hull variants must have a skull_head with a MeshFilter; otherwise Start
        // returns early, ready stays false, and Request and Update do nothing.
        foreach (string d in new[] { "new", "worn", "broken" })
        {
            Transform t = transform.Find("ship/visual/hull_" + d + "/skull_head"); if (!t) return;
            MeshFilter f = t.GetComponent<MeshFilter>(); if (!f) return;
            slots.Add(new Slot { Filter = f, Mesh = f.sharedMesh, Position = t.localPosition, Rotation = t.localRotation, Scale = t.localScale });
        }
        // Every design but the first needs a loaded mesh, because the first stands for each slot's
        // own original mesh.
        if (Designs.Skip(1).Any(id => !Meshes.ContainsKey(id) || !Meshes[id])) return;
        view.Register<long, string, int>(Rpc, Receive);
        // Only a refusal from the current owner shows the retry message; an accepted change needs
        // no handling here because Update picks up the stored value.
        view.Register<bool>(Reply, (sender, ok) => { if (view.IsValid() && sender == view.GetZDO().GetOwner() && !ok && Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$clan_head_retry"); });
        ready = true;
        Apply(Normalize(view.GetZDO().GetString(Key, Designs[0])));
    }

    public bool Request(Humanoid human, bool previous)
    {
        if (!ready || !view.IsValid() || human != Player.m_localPlayer || Vector3.Distance(human.transform.position, Handle.position) > 2.5f) return false;
        // Stepping back adds Length minus one. With six designs and "vanilla" at index 0, back
        // gives "bear" and forward gives "dragon". An unknown current design counts as index 0.
        int i = Array.IndexOf(Designs, current); i = (Math.Max(i, 0) + (previous ? Designs.Length - 1 : 1)) % Designs.Length;
        view.InvokeRPC(Rpc, Player.m_localPlayer.GetPlayerID(), Designs[i], view.GetZDO().GetInt(Revision));
        return true;
    }

    private void Receive(long sender, long playerId, string design, int expected)
    {
        if (!view.IsValid() || !view.IsOwner()) return;
        // The player must match both the ID and the sending peer as its owner, so a request naming
        // another player's ID finds no one.
        Player player = Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerID() == playerId && p.GetComponent<ZNetView>() && p.GetComponent<ZNetView>().IsValid() && p.GetComponent<ZNetView>().GetZDO().GetOwner() == sender);
        // If two clients both send revision 3, the first sets it to 4 and the second is refused.
        // The int.MaxValue check keeps the increment from overflowing.
        bool ok = player && Vector3.Distance(player.transform.position, Handle.position) <= 2.5f && Array.IndexOf(Designs, design) >= 0 && expected == view.GetZDO().GetInt(Revision) && expected < int.MaxValue;
        if (ok) { view.GetZDO().Set(Key, design); view.GetZDO().Set(Revision, expected + 1); Apply(design); }
        view.InvokeRPC(sender, Reply, ok);
    }

    /// <summary>
    /// Comparing every frame lets non-owners follow the shared value without a further message.
    /// </summary>
    private void Update() { if (!ready || !view.IsValid()) return; string d = Normalize(view.GetZDO().GetString(Key, Designs[0])); if (d != current) Apply(d); }
    /// <summary>
    /// "carnyx" becomes "wolf", "oseberg" becomes "serpent", and any other unknown value becomes
    /// "vanilla".
    /// </summary>
    private static string Normalize(string design) { return design == "carnyx" ? "wolf" : design == "oseberg" ? "serpent" : Array.IndexOf(Designs, design) < 0 ? Designs[0] : design; }
    /// <summary>
    /// Without a mesh entry, each slot gets back its original mesh. The saved local transform is
    /// reapplied in both cases.
    /// </summary>
    private void Apply(string design) { Mesh mesh; bool custom = Meshes.TryGetValue(design, out mesh); current = custom ? design : Designs[0]; foreach (Slot s in slots) { Transform t = s.Filter.transform; s.Filter.sharedMesh = custom ? mesh : s.Mesh; t.localPosition = s.Position; t.localRotation = s.Rotation; t.localScale = s.Scale; } }
}

public sealed class ShipFigureheadHandle : MonoBehaviour, Interactable, Hoverable
{
    public ShipFigureheadSelector Controller;
    /// <summary>
    /// Alt steps backward, and a held press does nothing.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) { return !hold && Controller && Controller.Request(user, alt); }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    public string GetHoverName() { return Localization.instance.Localize("$clan_head_change"); }
    public string GetHoverText() { return Localization.instance.Localize("$clan_head_change: " + (Controller ? Controller.CurrentName : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] $clan_head_next\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $clan_head_previous"); }
    public float GetHoverOffset() { return 0; }
}
}
