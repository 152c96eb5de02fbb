/*
 * Harmony prefix and finalizer around SnakeAI.Update. When a SparesOwner on the snake or one of
 * its parents names an owner, that owner is removed from ControllerHandler's players list for the
 * one call and reinserted at the same index afterwards. Code that reads the list during Update
 * therefore does not see him. Nothing is done in network matches.
 */
using HarmonyLib;
using UnityEngine;

namespace Arsenal
{
    // For the length of the snake's Update its owner is taken out of the players list,
    // then put back where he was.
    internal sealed class SparesOwner : MonoBehaviour { public Controller Owner; }

    [HarmonyPatch]
    internal static class SnakeOwnerPatches
    {
        [HarmonyPrefix, HarmonyPatch(typeof(SnakeAI), "Update")]
        private static void BeforeThink(SnakeAI __instance, out Removed __state)
        {
            // Who stays null when nothing was removed, and the finalizer then does nothing.
            __state = default(Removed);
            var s = __instance.GetComponentInParent<SparesOwner>();
            if (s == null || s.Owner == null || MatchmakingHandler.IsNetworkMatch) return;
            var h = ControllerHandler.Instance;
            if (h == null) return;
            var list = h.players;
            int at = list.IndexOf(s.Owner);
            if (at < 0) return;
            list.RemoveAt(at);
            __state = new Removed { Who = s.Owner, At = at };
        }

        /// <summary>
        /// A Harmony finalizer runs even when Update throws, so the owner is restored in that case
        /// too.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(SnakeAI), "Update")]
        private static void AfterThink(Removed __state)
        {
            if (__state.Who == null) return;
            var h = ControllerHandler.Instance;
            // If the owner is already back in the list, he is not inserted a second time.
            if (h == null || h.players.Contains(__state.Who)) return;
            // The index is clamped to Count in case the list shrank. An owner removed at 3 from a
            // list that now has 2 goes in at 2.
            h.players.Insert(Mathf.Min(__state.At, h.players.Count), __state.Who);
        }

        private struct Removed { public Controller Who; public int At; }
    }
}
