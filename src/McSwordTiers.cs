using System;
using HarmonyLib;
using UnityEngine;

namespace Arsenal
{
    // The tiered sword: a pickup stashes its tier, or a fresh roll, for the Fighting that picks it up.
    [HarmonyPatch]
    internal static class McSwordTiers
    {
        /// <summary>
        /// Runs before the pickup itself: a tier of 0 or more on the pickup carries over, and
        /// anything below 0 means the sword gets a fresh roll.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Fighting), nameof(Fighting.PickUpWeapon))]
        private static void PickingUp(Fighting __instance, GameObject go)
        {
            // Keyed by the picking Fighting, so two players picking up at once do not share a
            // tier.
            if (go != null && go.GetComponent<McSwordPickup>() is McSwordPickup p)
                McSword.Incoming[__instance] = p.Tier >= 0 ? p.Tier : McSword.Roll();
        }

        // While a weapon is thrown or dropped, the tier it leaves with is kept in McSword.Leaving;
        // the finalizers clear it again either way.
        [HarmonyPrefix, HarmonyPatch(typeof(Fighting), nameof(Fighting.ThrowWeapon))]
        private static void Throwing(Fighting __instance) => McSword.Leaving = TierOf(__instance);

        /// <summary>
        /// A finalizer runs whether or not ThrowWeapon throws, so Leaving never stays set past the
        /// call.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(Fighting), nameof(Fighting.ThrowWeapon))]
        private static Exception Thrown(Exception __exception) { McSword.Leaving = -1; return __exception; }

        [HarmonyPrefix, HarmonyPatch(typeof(Fighting), nameof(Fighting.DropWeapon))]
        private static void Dropping(Fighting __instance) => McSword.Leaving = TierOf(__instance);

        [HarmonyFinalizer, HarmonyPatch(typeof(Fighting), nameof(Fighting.DropWeapon))]
        private static Exception Dropped(Exception __exception) { McSword.Leaving = -1; return __exception; }

        /// <summary>
        /// Gives -1 when there is no fighter, no weapon, or the weapon is not the tiered sword,
        /// matching the cleared value of Leaving.
        /// </summary>
        private static int TierOf(Fighting f) =>
            f != null && f.weapon != null && f.weapon.GetComponent<McSwordBehaviour>() is McSwordBehaviour m ? m.Tier : -1;
    }
}
