/*
 * Redirects the game's Container methods for terminal pieces. Interacting with a terminal starts a
 * terminal session, and its hover text shows the open prompt with the configured radius. The
 * terminal's own Save and Load are skipped, so its inventory is never written or read. While the
 * session's search field has focus, ZInput key and button queries all report false so typing does
 * not trigger game controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace ChestTerminal
{
    [HarmonyPatch]
    internal static class ContainerInteractPatch
    {
        /// <summary>
        /// Patches every overload of Interact declared on Container itself.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            return Terminal.Methods("Interact");
        }

        [HarmonyPriority(Priority.First)]
        private static void Prefix(Container __instance, object[] __args)
        {
            if (!Terminal.Is(__instance)) return;
            var user = __args.Length > 0 ? __args[0] as Humanoid : null;
            // A held-key repeat does not reopen the terminal.
            if (__args.Length > 1 && __args[1] is bool repeat && repeat) return;
            if (!user || user != Player.m_localPlayer || !TerminalSession.Instance) return;
            // Prevents restarting a session for the terminal already on screen. The original
            // Interact still runs afterwards, since this prefix returns void.
            if (TerminalSession.IsViewing(__instance)) return;
            TerminalSession.Instance.Begin(__instance);
        }
    }

    [HarmonyPatch]
    internal static class ContainerHoverPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            return Terminal.Methods("GetHoverText");
        }

        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Container __instance, ref string __result)
        {
            if (!Terminal.Is(__instance)) return;
            // Replaces rather than extends the game's text; $ tokens are resolved by the game's
            // localization, and the radius is rounded to whole meters.
            __result = Localization.instance.Localize("$piece_chestterminal\n[<color=yellow><b>$KEY_Use</b></color>] ") +
                       string.Format(Loc.T("open"), Mathf.RoundToInt(Plugin.Radius.Value));
        }
    }

    [HarmonyPatch]
    internal static class ContainerSavePatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            return Terminal.Methods("Save");
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Container __instance)
        {
            return !Terminal.Is(__instance);
        }
    }

    [HarmonyPatch]
    internal static class ContainerLoadPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            return Terminal.Methods("Load");
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Container __instance)
        {
            return !Terminal.Is(__instance);
        }
    }

    [HarmonyPatch]
    internal static class ZInputPatch
    {
        private static readonly string[] Names = { "GetButtonDown", "GetButton", "GetButtonUp", "GetKeyDown", "GetKey", "GetKeyUp" };

        static IEnumerable<MethodBase> TargetMethods()
        {
            // Only bool-returning overloads declared on ZInput itself are patched.
            return typeof(ZInput).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => Names.Contains(m.Name) && m.ReturnType == typeof(bool) && m.DeclaringType == typeof(ZInput));
        }

        private static bool Prefix(ref bool __result)
        {
            if (!TerminalSession.SearchFocused) return true;
            __result = false;
            return false;
        }
    }
}
