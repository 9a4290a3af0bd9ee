// Stand-in for Unity's player loop: the host steps frames, which run Start and Update.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class FrameLoop
    {
        public const float FrameSeconds = 0.1f;

        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<Component> s_pendingStart = new List<Component>();

        internal static void Register(GameObject go) => s_objects.Add(go);

        internal static void Awaken(Component c)
        {
            Object.CallMessage(c, "Awake");
            if (c is MonoBehaviour) s_pendingStart.Add(c);
        }

        internal static IEnumerable<Component> LiveComponents()
        {
            for (int i = 0; i < s_objects.Count; i++)
            {
                var go = s_objects[i];
                if (!go.IsLive) continue;
                foreach (var c in go.m_components)
                    if (!c.m_destroyed) yield return c;
            }
        }

        /// <summary>One frame: time advances, new behaviours start, then every live behaviour updates.</summary>
        public static void Step()
        {
            // Every frame lasts exactly 0.1 s of game time, whereas Unity's deltaTime follows the
            // real frame time.
            Time.deltaTime = FrameSeconds;
            Time.time += FrameSeconds;
            s_objects.RemoveAll(go => go.m_destroyed);

            var starting = s_pendingStart.ToArray();
            s_pendingStart.Clear();
            foreach (var c in starting)
            {
                // Start runs here even for a disabled behaviour; Unity waits until it is enabled.
                if (c.m_destroyed || !c.gameObject.IsLive) continue;
                c.m_started = true;
                Object.CallMessage(c, "Start");
            }

            foreach (var go in s_objects.ToArray())
            {
                if (!go.IsLive) continue;
                foreach (var c in go.m_components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.enabled && mb.m_started && !mb.m_destroyed && go.IsLive)
                        Object.CallMessage(mb, "Update");
                }
            }
        }

        /// <summary>Steps frames until the given game time has passed.</summary>
        public static void Run(float seconds)
        {
            int frames = (int)Math.Ceiling(seconds / FrameSeconds - 1e-4);
            for (int i = 0; i < frames; i++) Step();
        }
    }
}
