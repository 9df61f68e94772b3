/*
 * Lets players label a crate while the vanilla container still opens on plain use; the alternate
 * use opens a text prompt instead. The editing client checks the text and sends it with its player
 * ID and the revision it saw. Only the ZDO owner applies it, after rechecking sender identity,
 * distance, ward access, revision and text. It then stores the text and an incremented revision,
 * and every client polls the ZDO twice a second to update the label.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ClanholdDecor;

/// <summary>Vanilla Container state, with a label that replicates only the directly entered text.</summary>
public sealed class LabelledContainer : MonoBehaviour, Interactable, Hoverable, TextReceiver
{
    /// <summary>
    /// Shown when the stored label is empty; it is never written to the ZDO, so GetText still
    /// returns an empty string.
    /// </summary>
    public const string EmptyLabel = "...";
    public TextMeshProUGUI Label;
    public string NameToken = "$clanhold_crate";
    public string PromptToken = "$clanhold_label_prompt";

    private Container container;
    private ZNetView view;
    /// <summary>
    /// Revision read when the prompt opened; the owner rejects the edit if the stored revision has
    /// moved on since then.
    /// </summary>
    private int editingRevision;
    /// <summary>
    /// Last value pushed to the label, so Refresh only touches TextMeshPro when the text changes.
    /// </summary>
    private string shown;
    private const string LabelKey = "clanhold_label_v1";
    private const string RevisionKey = "clanhold_label_revision_v1";
    private const string SetRpc = "Clanhold_SetLabelV1";
    private const string ResultRpc = "Clanhold_LabelResultV1";
    /// <summary>
    /// If any of these private ward members cannot be found, HasWardAccess denies every edit.
    /// </summary>
    private static readonly FieldInfo Areas = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
    private static readonly MethodInfo Enabled = AccessTools.Method(typeof(PrivateArea), "IsEnabled");
    private static readonly MethodInfo Inside = AccessTools.Method(typeof(PrivateArea), "IsInside");
    private static readonly MethodInfo Permitted = AccessTools.Method(typeof(PrivateArea), "IsPermitted");

    private void Start()
    {
        container = GetComponentInParent<Container>();
        view = GetComponentInParent<ZNetView>();
        // Without a valid view no RPCs are registered and no polling starts, and Interact refuses
        // every use.
        if (!view || !view.IsValid())
        {
            return;
        }
        view.Register<long, string, int>(SetRpc, ReceiveLabel);
        // Only a rejection produces a message, and only where a local player exists.
        view.Register<bool>(ResultRpc, (_, ok) =>
        {
            if (!ok && Player.m_localPlayer)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$clanhold_label_rejected");
            }
        });
        Refresh();
        InvokeRepeating(nameof(Refresh), .5f, .5f);
    }

    private void Refresh()
    {
        if (!view || !view.IsValid() || !Label)
        {
            return;
        }
        string stored = view.GetZDO().GetString(LabelKey, "");
        string value = stored.Length == 0 ? EmptyLabel : stored;
        if (shown != value)
        {
            shown = value;
            Label.richText = true;
            Label.text = value;
        }
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !view || !view.IsValid() || !container)
        {
            return false;
        }
        if (!alt)
        {
            return container.Interact(character, false, false);
        }
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
        {
            return false;
        }

        editingRevision = view.GetZDO().GetInt(RevisionKey, 0);
        // The prompt allows the transport limit rather than 32 characters because colour tags take
        // room; LabelRules enforces the visible count.
        TextInput.instance.RequestText(this, PromptToken, LabelRules.MaxTransportLength);
        return true;
    }

    public string GetHoverName()
    {
        return Localization.instance.Localize(NameToken);
    }

    public float GetHoverOffset() => 0;

    public string GetHoverText()
    {
        return container == null
            ? ""
            : container.GetHoverText() + "\n" + Localization.instance.Localize("[<color=yellow>$KEY_AltPlace + $KEY_Use</color>] $clanhold_label_edit");
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetText()
    {
        return view && view.IsValid() ? view.GetZDO().GetString(LabelKey, "") : "";
    }

    public void SetText(string text)
    {
        if (!view || !view.IsValid() || !Player.m_localPlayer)
        {
            return;
        }
        if (!LabelRules.TryNormalize(text, out string normalized))
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$clanhold_label_invalid");
            return;
        }
        view.InvokeRPC(SetRpc, Player.m_localPlayer.GetPlayerID(), normalized, editingRevision);
    }

    private void ReceiveLabel(long sender, long playerId, string text, int expectedRevision)
    {
        // Every peer registers this RPC, but only the owner may write, so other receivers drop it
        // without replying.
        if (!view.IsOwner())
        {
            return;
        }
        // The claimed player ID counts only if that player's own ZDO is owned by the sending peer.
        var player = Player.GetAllPlayers().FirstOrDefault(candidate =>
            candidate.GetPlayerID() == playerId && candidate.GetComponent<ZNetView>() is ZNetView playerView && playerView && playerView.IsValid() && playerView.GetZDO().GetOwner() == sender);
        // Every condition must pass. For example, a prompt opened at revision 3 fails once another
        // save has stored 4. The int.MaxValue bound keeps the +1 below from overflowing.
        bool ok = player && Vector3.Distance(player.transform.position, transform.position) <= 6.5f
            && HasWardAccess(playerId)
            && expectedRevision == view.GetZDO().GetInt(RevisionKey, 0) && expectedRevision < int.MaxValue
            && LabelRules.TryNormalize(text, out _);
        if (ok && LabelRules.TryNormalize(text, out string normalized))
        {
            view.GetZDO().Set(LabelKey, normalized);
            view.GetZDO().Set(RevisionKey, expectedRevision + 1);
            Refresh();
        }
        view.InvokeRPC(sender, ResultRpc, ok);
    }

    /// <summary>
    /// Access is refused only when the crate lies inside an enabled ward and no covering ward lists
    /// the player as creator or permitted. Outside every ward it is granted; inside two wards, with
    /// permission on the second, it returns true.
    /// </summary>
    private bool HasWardAccess(long playerId)
    {
        if (Areas == null || Enabled == null || Inside == null || Permitted == null)
        {
            return false;
        }
        bool any = false;
        foreach (PrivateArea candidate in (System.Collections.Generic.List<PrivateArea>)Areas.GetValue(null))
        {
            if (candidate && (bool)Enabled.Invoke(candidate, null) && (bool)Inside.Invoke(candidate, new object[] { transform.position, 0f }))
            {
                if (candidate.GetComponent<Piece>().GetCreator() == playerId || (bool)Permitted.Invoke(candidate, new object[] { playerId }))
                {
                    return true;
                }
                any = true;
            }
        }
        return !any;
    }
}
