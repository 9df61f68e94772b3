/*
 * Makes the variant dialog's list scroll for items with added styles. ShieldVariantScroll.AfterSetup
 * follows VariantDialog.Setup: for such an item it puts the list root, as the content holding all
 * rows, into a vertical ScrollRect view that takes the list's place, names the added variants in
 * their tooltips and gives each element a ShieldVariantFocus; for other items it puts the list back.
 * ShieldVariantFocus forwards UI selection on a list item to its owning ShieldVariantScroll by
 * calling Owner.Reveal with the item's Index, which scrolls that row into view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ClanholdDecor
{
    // Items ask their owning list to bring them into view when they become selected.
    public sealed class ShieldVariantFocus : MonoBehaviour, ISelectHandler
    {
        /// <summary>
        /// Must be assigned before the item can be selected, because OnSelect uses it without a
        /// null check.
        /// </summary>
        internal ShieldVariantScroll Owner;
        internal int Index;
        public void OnSelect(BaseEventData eventData) { Owner.Reveal(Index); }
    }

    // Puts the dialog's list root in a vertical scroll view that shows at most VisibleRows rows.
    public sealed class ShieldVariantScroll : MonoBehaviour
    {
        private const int VisibleRows = 4;
        private ScrollRect scroll;
        private float spacing;
        private int columns;

        public static void AfterSetup(VariantDialog __instance, ItemDrop.ItemData item)
        {
            var elements = Traverse.Create(__instance).Field("m_elements").GetValue<List<GameObject>>();
            var names = elements.Select((element, i) =>
                CapeStyleRegistry.StyleName(item, i) ?? ShieldStyleRegistry.StyleName(item, i)).ToArray();
            var root = __instance.m_listRoot;
            var owner = root.parent ? root.parent.GetComponent<ShieldVariantScroll>() : null;
            RectTransform view;
            if (names.All(name => name == null))
            {
                // Other items get the list back in the place and layout the game gave it, which the
                // view kept.
                if (!owner) return;
                view = (RectTransform)owner.transform;
                root.SetParent(view.parent, false);
                root.anchorMin = view.anchorMin;
                root.anchorMax = view.anchorMax;
                root.pivot = view.pivot;
                root.anchoredPosition = view.anchoredPosition;
                Destroy(owner.gameObject);
                return;
            }
            if (owner) view = (RectTransform)owner.transform;
            else
            {
                // Created once in the list's place, with its anchors, pivot and position; the mask
                // hides the rows scrolled out of view, and the list hangs from the view's top left.
                view = new GameObject("clan_variant_view", typeof(RectTransform)).GetComponent<RectTransform>();
                view.SetParent(root.parent, false);
                view.anchorMin = root.anchorMin;
                view.anchorMax = root.anchorMax;
                view.pivot = root.pivot;
                view.anchoredPosition = root.anchoredPosition;
                view.gameObject.AddComponent<RectMask2D>();
                owner = view.gameObject.AddComponent<ShieldVariantScroll>();
                owner.scroll = view.gameObject.AddComponent<ScrollRect>();
                owner.scroll.viewport = view;
                owner.scroll.content = root;
                owner.scroll.horizontal = false;
                owner.scroll.vertical = true;
                root.SetParent(view, false);
                root.anchorMin = root.anchorMax = root.pivot = new Vector2(0, 1);
                root.anchoredPosition = Vector2.zero;
            }
            owner.spacing = __instance.m_spacing;
            owner.columns = Math.Max(1, __instance.m_gridWidth);
            // Example: 28 variants in rows of 5 make 6 rows, of which the view shows 4.
            var rows = (elements.Count + owner.columns - 1) / owner.columns;
            root.sizeDelta = new Vector2(owner.columns * owner.spacing, rows * owner.spacing);
            view.sizeDelta = new Vector2(owner.columns * owner.spacing, Math.Min(rows, VisibleRows) * owner.spacing);
            for (var i = 0; i < elements.Count; i++)
            {
                var focus = elements[i].GetComponent<ShieldVariantFocus>();
                if (!focus) focus = elements[i].AddComponent<ShieldVariantFocus>();
                focus.Owner = owner;
                focus.Index = i;
                if (names[i] != null) elements[i].GetComponentInChildren<UITooltip>(true).m_text = names[i];
            }
            owner.scroll.verticalNormalizedPosition = 1;
        }

        public void Reveal(int index)
        {
            // Distances run down from the list's top; offset is how far the view has scrolled.
            var view = scroll.viewport.rect.height;
            var range = scroll.content.sizeDelta.y - view;
            if (range <= 0) return;
            var offset = (1 - scroll.verticalNormalizedPosition) * range;
            var top = index / columns * spacing;
            // A row above the view aligns with its top, one below it with its bottom.
            var target = offset > top ? top : Mathf.Max(offset, top + spacing - view);
            if (target != offset) scroll.verticalNormalizedPosition = 1 - target / range;
        }
    }
}
