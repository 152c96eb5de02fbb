/*
 * Defines the shout weapon, a charge item drawn as a glowing ball. Its name and description come
 * from Private by key, with built-in fallbacks, and Range and Strength map a charge stage to reach
 * and push.
 */
using UnityEngine;
using WeaponFramework;
namespace Arsenal
{
    // A charge in three stages: release to throw everyone in front away.
    // Each stage reaches further and pushes harder.
    internal static class Shout
    {
        public const float Cone = 35f;
        public const float Force = 34f;
        public static readonly Color Air = new Color(0.75f, 0.9f, 1f);

        /// <summary>
        /// Needs both the name and the sound stored under the key shout.
        /// </summary>
        public static bool Available { get { return Private.Name("shout") != null && Private.Sound("shout") != null; } }

        /// <summary>
        /// Stage 3 or above reaches 8, stage 2 reaches 6.5, and anything lower, including 0,
        /// reaches 5.
        /// </summary>
        public static float Range(int stage) { return stage >= 3 ? 8f : stage == 2 ? 6.5f : 5f; }
        /// <summary>
        /// The same split applies to strength: 1, 0.72 or 0.48.
        /// </summary>
        public static float Strength(int stage) { return stage >= 3 ? 1f : stage == 2 ? 0.72f : 0.48f; }

        public static WeaponDefinition Define()
        {
            WeaponModel m = new WeaponModel();
            // A small glowing ball held at the hand.
            m.Grip = Vector3.zero;
            m.Muzzle = new Vector3(0f, 0f, 0.14f);
            m.PickupCollider = new Vector3(0.35f, 0.35f, 0.35f);
            m.Ball(new Vector3(0f, 0f, 0.06f), 0.13f, new Color(0.55f, 0.75f, 0.95f), true);
            m.Glow(new Vector3(0f, 0f, 0.06f), new Vector3(0.16f, 0.16f, 0.16f), Air, bright: 2.2f);

            WeaponDefinition d = new WeaponDefinition("arsenal.shout", Private.Name("shout", "SHOUT"), VanillaWeapon.Shotgun);
            d.Category = "control";
            d.Description = Private.Name("shout.desc", "Hold to charge, let go to throw everyone in front away.");
            d.Stats.Add("DAMAGE", "NONE, HUGE PUSH");
            d.Stats.Add("FIRE RATE", "");
            d.Stats.Add("AMMO", "");
            d.Stats.Add("RECOIL", "");
            // Display text matching Ammo 3 and ChargeTime 1.2 below; keep them in step.
            d.Stats.Add("SHOUTS", "3");
            d.Stats.Add("CHARGE", "3 STAGES, 1.2 S");
            d.Rarity = 3;
            d.Ammo = 3;
            d.Cooldown = 2.2f;
            d.ChargeTime = 1.2f;
            d.Model = m;
            d.Behaviour = typeof(ShoutBehaviour);
            d.ShootSounds = new[] { Snd.AirBlast };
            d.DrawSounds = new[] { Snd.Hum };
            return d;
        }
    }
}
