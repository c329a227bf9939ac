/*
 * Identifies terminal containers by game-object name and lists the Container methods the patches
 * target, covering every overload declared directly on Container.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ChestTerminal
{
    internal static class Terminal
    {
        public static bool Is(Container c)
        {
            // Matches by prefix, so instance names with a suffix appended still count.
            return c && c.gameObject.name.StartsWith(Plugin.PrefabName);
        }

        public static IEnumerable<MethodBase> Methods(string name)
        {
            return typeof(Container).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == name && m.DeclaringType == typeof(Container));
        }
    }
}
