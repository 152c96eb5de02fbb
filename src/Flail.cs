/*
 * Defines the flail, a bat-based melee weapon. Define builds the shaft model and a definition
 * whose Configure raises the swing force and lowers punch damage. The pickup and held-model hooks
 * both add the hanging chain and ball through AddRestingBall, which builds them with
 * ModelBuilderAccess, a pass-through to WeaponModels.Build.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // A ball on a chain, built on the bat: a shaft with a chain and ball hanging off it.
    internal static class Flail
    {
        public const float ChainLength = 1.25f;
        public const float BallMass = 1.6f;
        public const float MinSpeed = 7f;
        public const float DamagePerSpeed = 2.4f;
        /// <summary>
        /// Matches the UP TO 62 stat given in Define.
        /// </summary>
        public const float MaxDamage = 62f;
        public const string RestingBall = "Chain and ball";

        // The chain and ball, built under the given transform on world copies and the held preview.
        private static void AddRestingBall(Transform parent)
        {
            var model = new WeaponModel().Box(new Vector3(0f, -0.25f, 0.5f), new Vector3(0.04f, 0.04f, 0.5f), 30f, null, false)
                .Paint("gray").Ball(new Vector3(0f, -0.5f, 0.8f), 0.34f, null, false);
            // A separate named child holds the chain and ball. Passing false to SetParent keeps
            // its local pose at identity, so it sits at the parent's origin.
            var hierarchy = new GameObject(RestingBall);
            hierarchy.transform.SetParent(parent, false);
            ModelBuilderAccess.Build(hierarchy.transform, model);
        }

        public static WeaponDefinition Define()
        {
            var model = new WeaponModel
            {
                Grip = new Vector3(0f, 0f, -0.10f),
                Muzzle = new Vector3(0f, 0f, 0.42f),
            };
            model.Box(new Vector3(0f, 0f, 0.05f), new Vector3(0.06f, 0.065f, 0.55f));    // shaft
            model.Box(new Vector3(0f, 0f, -0.24f), new Vector3(0.075f, 0.08f, 0.06f)).Paint("gray");   // grip
            model.Box(new Vector3(0f, 0f, 0.356f), new Vector3(0.075f, 0.080f, 0.087f)).Paint("gray");   // collar where the chain meets the shaft
            var d = new WeaponDefinition("arsenal.flail", "FLAIL", VanillaWeapon.Bat);
            d.Category = "melee";
            d.Description = "Hits as hard as it's swinging.";
            d.Stats.Add("DAMAGE", "UP TO 62");
            d.Rarity = 6;
            d.Ammo = 99;
            d.Cooldown = 0.45f;
            d.Model = model;
            d.Behaviour = typeof(FlailBehaviour);
            d.DrawSounds = new[] { Snd.Grab };
            d.ShootSounds = new[] { Snd.HeavyWhoosh };
            d.Configure = w =>
            {
                // Only the punch step is guarded: a weapon without PunchForce still gets the
                // raised swing force.
                w.swingForceMultiplier = 5f;
                var p = w.GetComponent<PunchForce>();
                if (p != null) p.damageMultiplier = 0.35f;
            };
            // The pickup and the held model each build their own chain and ball.
            d.ConfigurePickup = p => AddRestingBall(p.transform);
            d.ConfigureModel = go => AddRestingBall(go.transform);
            return d;
        }
    }

    internal static class ModelBuilderAccess
    {
        public static void Build(Transform parent, WeaponModel m) { WeaponModels.Build(parent, m); }
    }

}
