/*
 * Forwards UI selection on a list item to its owning ShieldVariantScroll by calling Owner.Reveal
 * with the item's Index.
 */
using System;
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
}
