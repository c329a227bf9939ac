using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace ChestTerminal
{
    internal static class Terminal
    {
        /// <summary>
        /// Every terminal. Containers register themselves at Awake.
        /// </summary>
        public static readonly HashSet<Container> All = new HashSet<Container>();

        private static float _nextFlush;

        public static bool Is(Container c) => c && c.gameObject.name.StartsWith(Plugin.PrefabName);

        /// <summary>
        /// Items another mod put into a closed terminal go back into the chests in range,
        /// and whatever doesn't fit is dropped next to the terminal.
        /// </summary>
        public static void FlushStrays(TerminalSession session)
        {
            // Throttled to once per second of unscaled time, so a paused game or a changed time
            // scale doesn't stall the check.
            if (Time.unscaledTime < _nextFlush) return;
            _nextFlush = Time.unscaledTime + 1f;

            // Unity-destroyed containers test false, so they are pruned before the loop, because a
            // HashSet can't be changed while it is being enumerated.
            All.RemoveWhere(c => !c);
            foreach (var c in All)
            {
                var inv = c.GetInventory();
                if (inv == null || inv.NrOfItems() == 0) continue;
                // A terminal open in the local session is left alone, since its items are being
                // shown there.
                if (TerminalSession.IsViewing(c)) continue;
                // Only the owner moves the items
                if (!c.m_nview || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) continue;

                // Destinations are found once per terminal, not once per item.
                var chests = Catalog.FindContainers(c.transform.position, Plugin.Radius.Value);
                // ToList takes a copy because items are removed from the inventory inside the
                // loop.
                foreach (var item in inv.GetAllItems().ToList())
                {
                    // The list is edited directly, and the change is announced once per terminal
                    // by NotifyChanged below.
                    inv.m_inventory.Remove(item);
                    var left = item.m_stack;
                    // Chests that already hold this item come first, then those ChestLike ranks
                    // true, since true sorts before false when descending.
                    foreach (var dest in chests
                        .OrderByDescending(x => x.GetInventory().ContainsItemByName(item.m_shared.m_name))
                        .ThenByDescending(Catalog.ChestLike))
                    {
                        if (left <= 0) break;
                        var d = dest.GetInventory();
                        // An unstackable item goes whole into a chest with a free slot or not at
                        // all. Stackable ones take what MaxFit allows, e.g. 50 left with room for
                        // 30 puts 30 here and carries 20 on.
                        var fit = Catalog.Stackable(item) ? Catalog.MaxFit(d, item, left) : d.HaveEmptySlot() ? left : 0;
                        // A chest whose ownership can't be taken is skipped rather than written
                        // to.
                        if (fit <= 0 || !Catalog.EnsureOwner(dest)) continue;
                        var piece = item.Clone();
                        piece.m_stack = fit;
                        // The remainder only shrinks when AddItem succeeds, so a refused add moves
                        // on to the next chest or to the ground.
                        if (d.AddItem(piece)) left -= fit;
                    }
                    // Leftovers go on the ground above the terminal
                    if (left > 0)
                    {
                        var piece = item.Clone();
                        piece.m_stack = left;
                        ItemDrop.DropItem(piece, left, c.transform.position + Vector3.up * 1.5f, Quaternion.identity);
                    }
                    // item.m_stack is still the full original amount, because only clones were
                    // given the split counts.
                    Plugin.Log.LogInfo($"Moved {item.m_stack} x {item.m_shared.m_name} that another mod put into a closed terminal ({left} dropped)");
                }
                Catalog.NotifyChanged(inv);
            }
        }

        /// <summary>Container's own methods of that name, for Harmony's TargetMethods.</summary>
        public static IEnumerable<MethodBase> Methods(string name) => typeof(Container)
            .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m.Name == name && m.DeclaringType == typeof(Container));
    }

    /// <summary>
    /// Containers register themselves, so closed ones are never missing from the table.
    /// </summary>
    [HarmonyPatch]
    internal static class ContainerAwakePatch
    {
        /// <summary>
        /// Only Container's own declared overloads are patched, never inherited ones.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods() => Terminal.Methods("Awake");
        private static void Postfix(Container __instance)
        {
            // StartsWith matches placed copies, whose Unity names carry a "(Clone)" suffix.
            if (Terminal.Is(__instance)) Terminal.All.Add(__instance);
        }
    }

    // ---- Open the terminal session when the local player uses the terminal

    [HarmonyPatch]
    internal static class ContainerInteractPatch
    {
        private static IEnumerable<MethodBase> TargetMethods() => Terminal.Methods("Interact");

        /// <summary>
        /// The prefix returns nothing, so the game's Interact still runs after the session begins.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Prefix(Container __instance, object[] __args)
        {
            if (!Terminal.Is(__instance)) return;

            // Interact(Humanoid human, bool hold, bool alt)
            var human = __args.Length > 0 ? __args[0] as Humanoid : null;
            var hold = __args.Length > 1 && __args[1] is bool b && b;
            var alt = __args.Length > 2 && __args[2] is bool a && a;
            // Only a plain use by the local player opens the session. Hold and alt uses pass
            // straight through.
            if (alt || hold || !human || human != Player.m_localPlayer || !TerminalSession.Instance) return;

            // Already viewing this terminal
            if (TerminalSession.IsViewing(__instance)) return;
            TerminalSession.Instance.Begin(__instance);
        }
    }

    /// <summary>
    /// The terminal's hover text shows its radius and the number of chests in range,
    /// and hovering shows the radius marker.
    /// </summary>
    [HarmonyPatch]
    internal static class ContainerHoverPatch
    {
        private static IEnumerable<MethodBase> TargetMethods() => Terminal.Methods("GetHoverText");

        /// <summary>
        /// Runs last so it replaces whatever text earlier postfixes wrote.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Container __instance, ref string __result)
        {
            if (!Terminal.Is(__instance)) return;
            // The game's localization, so it follows the language
            __result = Localization.instance.Localize("$piece_chestterminal\n[<color=yellow><b>$KEY_Use</b></color>] ")
                + string.Format(Loc.T("open"), Mathf.RoundToInt(Plugin.Radius.Value), RadiusMarker.ChestCount(__instance));
            // Called every hover frame; the marker hides about 0.3 s after the last call.
            RadiusMarker.Show(__instance.gameObject);
        }
    }

    // ---- Prevent piece data from being saved onto the container (content lives in the real chests)

    [HarmonyPatch]
    internal static class ContainerSavePatch
    {
        private static IEnumerable<MethodBase> TargetMethods() => Terminal.Methods("Save");

        [HarmonyPriority(Priority.High)]
        private static bool Prefix(Container __instance) => !Terminal.Is(__instance);
    }

    [HarmonyPatch]
    internal static class ContainerLoadPatch
    {
        private static IEnumerable<MethodBase> TargetMethods() => Terminal.Methods("Load");

        [HarmonyPriority(Priority.High)]
        private static bool Prefix(Container __instance) => !Terminal.Is(__instance);
    }

    // ---- While the search field has focus, block the game's hotkeys

    [HarmonyPatch]
    internal static class ZInputPatch
    {
        // Every button and key query, so typing in the search field triggers no game action
        private static readonly string[] Names =
        {
            nameof(ZInput.GetButtonDown), nameof(ZInput.GetButton), nameof(ZInput.GetButtonUp),
            nameof(ZInput.GetKeyDown),    nameof(ZInput.GetKey),    nameof(ZInput.GetKeyUp),
        };

        /// <summary>
        /// Only bool-returning queries declared on ZInput are patched. Other input reads are
        /// untouched.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods() => typeof(ZInput)
            .GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Where(m => Names.Contains(m.Name) && m.ReturnType == typeof(bool) && m.DeclaringType == typeof(ZInput));

        /// <summary>
        /// Skipping the original with a false result makes every key and button read as not pressed
        /// while the search field has focus.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (!TerminalSession.SearchFocused) return true;
            __result = false;
            return false;
        }
    }

    // ---- Item tooltips name the mod that adds the item

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class TooltipPatch
    {
        // Low priority so this line lands after other mods' tooltip additions.
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            // With the setting off, no text, or no drop prefab, the tooltip is left as it is.
            if (!Plugin.ModInTooltip.Value || __result == null || item?.m_dropPrefab == null) return;
            var mod = Catalog.ModNameOf(item.m_dropPrefab.name);
            if (!string.IsNullOrEmpty(mod)) __result += $"\n\n<color=#8FB3D9>{string.Format(Loc.T("tip_mod"), mod)}</color>";
        }
    }
}
