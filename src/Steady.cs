using HarmonyLib;
using UnityEngine;
using WeaponFramework;

namespace Arsenal {
    /// <summary>While an Arsenal weapon is held, its angular velocity is damped, except during a swing or wind-up and
    /// the instant after a shot, so it comes to rest against the arm and can be read. Its pitch follows the turn of the
    /// aim rather than being damped to a stop. In a network match the damping is off.
    /// Small, because a dead-still weapon is worse than one that merely wants to stop.</summary>
    internal sealed class Steady : MonoBehaviour {
        /// <summary>
        /// The share of spin removed in each physics step, for example 0.45 keeps 55% of the spin.
        /// </summary>
        public const float Damp = 0.45f;
        /// <summary>
        /// Starts far in the past, so a weapon that has never fired is not treated as just having
        /// fired.
        /// </summary>
        public float ShotAt = -10f;
        private const float AfterShot = 0.18f;
        private Weapon weapon;
        private Rigidbody rb;
        private Fighting fighting;
        /// <summary>The aim's pitch last frame, to read its turn off.</summary>
        private float lastAim;
        private bool hadAim;
        /// <summary>How much of the weapon's own spin is taken off; 0 switches the damping off.</summary>
        internal static float DampNow = Damp;
        private static readonly AccessTools.FieldRef<Fighting, Transform> AimPosition =
            AccessTools.FieldRefAccess<Fighting, Transform>("aimPosition");
        private static readonly AccessTools.FieldRef<Fighting, bool> Swinging =
            AccessTools.FieldRefAccess<Fighting, bool>("isSwingingAtAll");
        private static readonly AccessTools.FieldRef<Fighting, bool> WindingUp =
            AccessTools.FieldRefAccess<Fighting, bool>("windingUp");
        private void Awake() {
            weapon = GetComponent<Weapon>();
            rb = GetComponent<Rigidbody>();
            fighting = transform.root.GetComponent<Fighting>();
        }
        private void OnEnable() { hadAim = false; }
        private void FixedUpdate() {
            // Any of these conditions turns the damping off, including a weapon that is no longer
            // the fighter's current one or a network match.
            if (DampNow <= 0f || rb == null || fighting == null || weapon == null
                || fighting.weapon != weapon || rb.isKinematic || MatchmakingHandler.IsNetworkMatch) {
                hadAim = false;   // so coming back does not count the time away as a swing
                return;
            }
            Transform aim = AimPosition(fighting);
            if (aim == null) return;
            Vector3 d = aim.forward;
            float pitch = Mathf.Atan2(d.y, d.z);
            // The aim's pitch rate in rad/s, computed with DeltaAngle so that crossing ±180° gives
            // a small step instead of a jump of a full turn; the rate is 0 on the first frame
            // because there is no previous pitch yet.
            float turn = hadAim ? -Mathf.DeltaAngle(lastAim * Mathf.Rad2Deg, pitch * Mathf.Rad2Deg) * Mathf.Deg2Rad
                                      / Time.fixedDeltaTime : 0f;
            lastAim = pitch;
            hadAim = true;
            // The aim is still tracked during a swing, a wind-up or the time just after a shot, so
            // turn is correct once damping resumes.
            if (Swinging(fighting) || WindingUp(fighting) || Time.time - ShotAt < AfterShot) return;
            Vector3 w = rb.angularVelocity;
            float keep = 1f - DampNow;
            // Only the difference from the aim's turn rate is damped on x. For example, with turn
            // 2, w.x 6 and keep 0.55, the result is 2 + 4·0.55 = 4.2.
            w.x = turn + (w.x - turn) * keep;   // the flick is the gesture; it is the arriving that wants taking off
            w.y *= keep; w.z *= keep;
            rb.angularVelocity = w;
        }
    }
    [HarmonyPatch]
    internal static class SteadyHooks {
        [HarmonyPostfix, HarmonyPatch(typeof(Fighting), "SetWeapon")]
        private static void Equipped(Fighting __instance) {
            Weapon w = __instance.weapon;
            // Adding the component at most once per weapon, even if SetWeapon is called again.
            if (w == null || w.GetComponent<Steady>() != null) return;
            WeaponInfo info = WeaponRegistry.Of(w);
            // Only weapons whose registry id starts with "arsenal." get the damping; weapons with
            // no id are skipped.
            if (info == null || info.Id == null || !info.Id.StartsWith("arsenal.", System.StringComparison.Ordinal)) return;
            w.gameObject.AddComponent<Steady>();
        }
        [HarmonyPostfix, HarmonyPatch(typeof(Weapon), "ActuallyShoot")]
        private static void Shot(Weapon __instance) {
            Steady s = __instance.GetComponent<Steady>();
            // Weapons without the Steady component are ignored.
            if (s != null) s.ShotAt = Time.time;
        }
    }
}
