/*
 * Warps the player who dropped a pearl weapon to the spot where that dropped weapon comes to rest,
 * using one charge per warp. Harmony prefixes on DropWeapon, and on ThrowWeapon with justDrop,
 * copy the held WarpPearlBehaviour's charges and holder into WarpPearl's static fields. A stack
 * whose Awake runs during that call picks these values up, and finalizers clear the fields
 * afterward. Picking a stack up records its charges in WarpPearl.Incoming, keyed by the Fighting
 * instance. In local matches, a real throw of a pearl weapon is replaced with ThrowLast.
 */
using HarmonyLib;
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    internal sealed class WarpPearlStack : MonoBehaviour
    {
        /// <summary>
        /// The player to warp. It is null when nobody is to be warped, either because none was set
        /// or because the warp already happened.
        /// </summary>
        public Controller Holder;
        /// <summary>
        /// A value of -1 or less means no count was handed over; Start then rolls a fresh one.
        /// </summary>
        public int Left = -1;
        private float born;
        private bool touched;

        private void Awake()
        {
            if (WarpPearl.Leaving > 0) Left = WarpPearl.Leaving;
            Holder = WarpPearl.LeavingHolder;
            born = Time.time;
        }
        private void Start() { if (Left <= 0) Left = WarpPearl.Roll(); }

        private void OnCollisionEnter(Collision c)
        {
            // Collisions count only while a holder is waiting and after the first 0.15 seconds, so
            // the drop itself is ignored.
            if (Holder == null || Time.time - born < 0.15f) return;
            // Player bodies and weapon pickups don't count as landing.
            if (c.rigidbody != null && c.rigidbody.transform.root.GetComponent<Controller>() != null) return;
            if (c.collider.GetComponentInParent<WeaponPickUp>() != null) return;
            touched = true;
        }

        private bool Grounded()
        {
            // The ray starts 0.1 above the stack and reaches 0.9 down, so ground up to 0.8 below
            // counts. The stack's own colliders, weapon pickups and player bodies are skipped.
            foreach (RaycastHit h in Physics.RaycastAll(transform.position + Vector3.up * 0.1f, Vector3.down, 0.9f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (h.collider.transform.IsChildOf(transform)) continue;
                if (h.collider.GetComponentInParent<WeaponPickUp>() != null) continue;
                if (h.rigidbody != null && h.rigidbody.transform.root.GetComponent<Controller>() != null) continue;
                return true;
            }
            return false;
        }

        private void Update()
        {
            // Nothing happens in network matches, matching Leave, which never sets a holder there.
            if (Holder == null || MatchmakingHandler.IsNetworkMatch) return;
            Rigidbody rb = GetComponent<Rigidbody>();
            float age = Time.time - born;
            bool settled = age > 0.5f && rb != null && rb.velocity.magnitude < 1.5f && Grounded();
            // The warp fires on contact, on settling (older than 0.5 seconds, slower than 1.5 and
            // grounded), or once 6 seconds have passed.
            if (!touched && !settled && age < 6f) return;

            Controller holder = Holder;
            // Holder is cleared before warping, so each holder is warped once. Any charges left
            // stay on the stack until it is picked up again.
            Holder = null;
            Vector3 at = transform.position;
            Vector3 normal = Vector3.up;
            // The landing spot snaps to static ground within 3 units below; a hit on a rigidbody
            // keeps the pearl's own position and an upward normal. The pearl's own colliders are
            // passed over, as in Grounded.
            RaycastHit h = default(RaycastHit);
            foreach (RaycastHit g in Physics.RaycastAll(at + Vector3.up * 0.2f, Vector3.down, 3f, ~0, QueryTriggerInteraction.Ignore))
                if (!g.collider.transform.IsChildOf(transform) && (h.collider == null || g.distance < h.distance)) h = g;
            if (h.collider != null && h.rigidbody == null)
            {
                at = h.point;
                normal = h.normal;
            }
            PearlShot.Warp(holder, at, normal);
            // Each warp uses one charge, and the stack is destroyed when none remain.
            if (--Left <= 0) Destroy(gameObject);
        }
    }

    [HarmonyPatch]
    internal static class WarpPearlStackHooks
    {
        [HarmonyPrefix, HarmonyPatch(typeof(Fighting), "PickUpWeapon")]
        private static void PickingUp(Fighting __instance, GameObject go)
        {
            WarpPearlStack s = go != null ? go.GetComponent<WarpPearlStack>() : null;
            // A stack with a positive count passes it on; otherwise a new count is rolled.
            if (s != null) WarpPearl.Incoming[__instance] = (s.Left > 0) ? s.Left : WarpPearl.Roll();
        }
        [HarmonyPrefix, HarmonyPatch(typeof(Fighting), "DropWeapon")]
        private static void Dropping(Fighting __instance) => Leave(__instance);
        [HarmonyFinalizer, HarmonyPatch(typeof(Fighting), "DropWeapon")]
        private static System.Exception Dropped(System.Exception __exception) { Left(); return __exception; }

        private static void Leave(Fighting f)
        {
            WarpPearlBehaviour b = f.weapon != null ? f.weapon.GetComponent<WarpPearlBehaviour>() : null;
            WarpPearl.Leaving = (b != null) ? b.Left : -1;
            // The holder is only recorded outside network matches.
            WarpPearl.LeavingHolder = (b != null && !MatchmakingHandler.IsNetworkMatch) ? f.GetComponent<Controller>() : null;
        }
        private static void Left() { WarpPearl.Leaving = -1; WarpPearl.LeavingHolder = null; }

        [HarmonyPrefix, HarmonyPatch(typeof(Fighting), "ThrowWeapon")]
        private static void LettingGo(Fighting __instance, bool justDrop) { if (justDrop) Leave(__instance); }
        [HarmonyFinalizer, HarmonyPatch(typeof(Fighting), "ThrowWeapon")]
        private static System.Exception LetGo(System.Exception __exception) { Left(); return __exception; }

        [HarmonyPrefix, HarmonyPatch(typeof(Fighting), "ThrowWeapon")]
        private static bool Throwing(Fighting __instance, bool justDrop)
        {
            // Returning true lets the original ThrowWeapon run.
            if (justDrop || MatchmakingHandler.IsNetworkMatch || __instance.weapon == null) return true;
            WarpPearlBehaviour b = __instance.weapon.GetComponent<WarpPearlBehaviour>();
            if (b == null) return true;
            b.ThrowLast();
            // Returning false skips the original throw; ThrowLast handles the pearl instead.
            return false;
        }
    }
}
