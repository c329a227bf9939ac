/*
 * Binds a shared UI library by reflection, so no type from it is referenced at compile time.
 * HasWidgets resolves the two widget types once, on first read, and only when the UI plugin is
 * registered with the chainloader. Callers check HasWidgets before creating instances of SearchBox
 * and ChipBar. AddSetting passes a config entry to a settings registry in the API plugin when that
 * plugin is loaded. Get, Set and Call reach members of the widget instances by name, including
 * non-public ones.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ChestTerminal
{
    /// <summary>
    /// seneaL.valheim.UI + seneaL.valheim.API - a shared UI library. Bound by reflection,
    /// so that the mod loads (and switches back to its own bar) also without the library.
    /// </summary>
    internal static class SeneaL
    {
        public const string UiGuid = "seneaL.valheim.ui";
        public const string ApiGuid = "seneaL.valheim.api";

        private static bool _resolved;

        public static Type SearchBox { get; private set; }
        public static Type ChipBar { get; private set; }

        /// <summary>Both widgets are present (the UI library version ships with them).</summary>
        public static bool HasWidgets
        {
            get
            {
                // Set before the lookup, so the lookup runs only once; a failed result stays
                // cached, and later reads keep returning false.
                if (!_resolved)
                {
                    _resolved = true;
                    if (Chainloader.PluginInfos.ContainsKey(UiGuid))
                    {
                        SearchBox = AccessTools.TypeByName("SeneaLUI.Components.SearchBox");
                        ChipBar = AccessTools.TypeByName("SeneaLUI.Components.ChipBar");
                    }
                }
                // True only when both names resolved; one type without the other counts as no
                // widgets.
                return SearchBox != null && ChipBar != null;
            }
        }

        public static void AddSetting(ConfigEntryBase entry, Func<string> label, Func<string> tip)
        {
            try
            {
                // Without the API plugin this returns quietly; a missing type or method ends as a
                // no-op, and any exception from Add is logged, not thrown.
                if (!Chainloader.PluginInfos.ContainsKey(ApiGuid)) return;
                var type = AccessTools.TypeByName("SeneaL.API.ModSettings");
                var add = type?.GetMethod("Add", BindingFlags.Public | BindingFlags.Static);
                add?.Invoke(null, new object[] { "ChestTerminal", Loc.IsRussian ? "Терминал сундуков" : "Chest terminal", entry, label, tip });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not add setting {entry.Definition.Key} to SeneaL UI: {e.Message}");
            }
        }


        public static object Get(object target, string member)
        {
            var t = target.GetType();
            // A field wins over a property of the same name; null comes back when neither exists.
            var f = t.GetField(member, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return f != null ? f.GetValue(target) : t.GetProperty(member, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(target, null);
        }

        public static void Set(object target, string member, object value)
        {
            // Only fields are written, unlike Get, which also reads properties; an unknown name is
            // ignored.
            var f = target.GetType().GetField(member, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            f?.SetValue(target, value);
        }

        /// <summary>
        /// Returns null when no such method exists or the method returns void.
        /// </summary>
        public static object Call(object target, string method, params object[] args)
            => target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, args);
    }
}
