// Stand-in for Unity's player loop: the objects of the one scene, Awake and OnDestroy messages,
// and a frame that calls Update, LateUpdate and OnGUI and moves Time on. Time, Screen and Debug
// belong here too.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Every live object, scene and prefab alike, as Resources.FindObjectsOfTypeAll sees them.</summary>
        public static IEnumerable<GameObject> AllObjects => s_objects.ToList();

        /// <summary>Runs one frame of <paramref name="deltaTime"/> seconds.</summary>
        public static void Frame(float deltaTime)
        {
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            // Start, OnEnable and OnDisable are never sent, and Time has no deltaTime; Unity calls
            // Start before a behaviour's first Update.
            var live = Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.m_awoken).ToList();
            foreach (var b in live) Send(b, "Update");
            foreach (var b in live) Send(b, "LateUpdate");
            GUI.RunPasses(() => { foreach (var b in live) Send(b, "OnGUI"); });
        }

        internal static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.m_components.ToList()) Awake(c);
            foreach (Transform child in go.transform) Wake(child.gameObject);
        }

        internal static void Awake(Component c)
        {
            if (!(c is MonoBehaviour b) || b.m_awoken) return;
            b.m_awoken = true;
            Call(b, "Awake");
        }

        internal static void Destroyed(Component c)
        {
            if (c is MonoBehaviour b && b.m_awoken && !b.m_destroyed) Call(b, "OnDestroy");
            c.m_destroyed = true;
        }

        private static void Send(MonoBehaviour b, string message)
        {
            if (b && b.enabled && b.gameObject.activeInHierarchy) Call(b, message);
        }

        private static void Call(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!s_messages.TryGetValue(key, out var m))
            {
                for (var t = b.GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[key] = m;
            }
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogError($"{b.GetType().Name}.{message}: {e.InnerException}"); }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed sizes that change only when set; Unity reports the real window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }
}
