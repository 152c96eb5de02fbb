using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Arsenal
{
    // Lets other code check whether a player or an object came through a
    // portal, without wiring itself into the portal code.
    public static class PortalApi
    {
        static readonly Dictionary<int, float> exits = new Dictionary<int, float>();

        // When this player last stepped out of a portal, -1 if they haven't
        // since the scene was loaded.
        public static float LastExit(Controller player)
        {
            float t;
            // Keyed by instance id, so the entry goes with that Controller object.
            return player != null && exits.TryGetValue(player.GetInstanceID(), out t) ? t : -1f;
        }
        public static bool ExitedWithin(Controller player, float seconds)
        {
            float t = LastExit(player);
            // Uses unscaled time, the same clock that PlayerExited records with.
            return t >= 0f && Time.unscaledTime - t <= seconds;
        }

        // Did this object come through a portal since the scene was loaded?
        public static bool PassedPortal(GameObject o)
        {
            return o != null && passed.Contains(o.GetInstanceID());
        }
        // Instance ids of everything that came through a portal since the
        // scene was loaded.
        public static ICollection<int> PassedIds { get { return passed; } }

        static bool hooked;

        internal static void PlayerExited(Controller c)
        {
            Hook();
            if (c != null) exits[c.GetInstanceID()] = Time.unscaledTime;
        }
        internal static void ObjectPassed(GameObject o)
        {
            Hook();
            if (o != null) passed.Add(o.GetInstanceID());
        }
        static void Hook()
        {
            // The scene-load handler is added lazily on first use, and only once.
            if (hooked) return;
            hooked = true;
            SceneManager.sceneLoaded += delegate { Clear(); };
        }
        internal static void Clear()
        {
            exits.Clear();
            passed.Clear();
        }

        static readonly HashSet<int> passed = new HashSet<int>();
    }
}
