using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    /// <summary>A rocket you steer. Hold attack and it walks its nose round toward wherever you aim.</summary>
    internal static class GuidedRocket
    {
        /// <summary>Metres per second - quick, but not faster-than-you-can-turn quick.</summary>
        public const float Speed = 17f;

        /// <summary>Degrees per second the nose can walk round.</summary>
        public const float Turn = 230f;

        /// <summary>Seconds before it gives up and goes off wherever it is.</summary>
        public const float Life = 5f;

        public static WeaponModel Rocket()
        {
            // Slim (0.12 across): harder to hit than a slow straight rocket.
            return new WeaponModel()
                .Box(Vector3.zero, new Vector3(0.12f, 0.12f, 0.46f), 0f)             // body
                .Box(new Vector3(0f, 0f, 0.28f), new Vector3(0.1f, 0.1f, 0.12f), 0f) // red warhead cap
                .Paint("Explosive")
                .Box(new Vector3(0f, 0.08f, -0.2f), new Vector3(0.04f, 0.1f, 0.1f), 30f)  // fins
                .Box(new Vector3(0f, -0.08f, -0.2f), new Vector3(0.04f, 0.1f, 0.1f), -30f);
        }

        public static WeaponDefinition Define()
        {
            // The muzzle sits just behind the chamber rim disc at z 0.86, so rockets leave from
            // the tube's mouth.
            var model = new WeaponModel { Grip = new Vector3(0f, -0.08f, -0.1f), Muzzle = new Vector3(0f, 0.04f, 0.85f) };
            model.Box(new Vector3(0f, -0.18f, -0.099f), new Vector3(0.08f, 0.24f, 0.1f), 8f); // grip
            model.Cylinder(new Vector3(0f, 0.04f, 0.2f), 0.24f, 1.3f);                        // launch tube
            model.Box(new Vector3(0f, 0.2f, 0f), new Vector3(0.1f, 0.12f, 0.3f), 0f)          // eye and sight
                 .Paint("gray");
            model.Glow(new Vector3(0f, 0.2f, 0.16f), new Vector3(0.11f, 0.05f, 0.05f), new Color(1f, 0.2f, 0.2f), 2.5f);
            model.Disc(new Vector3(0f, 0.04f, 0.86f), 0.27f, 0.05f).Paint("Explosive");       // chamber rim

            var d = new WeaponDefinition("arsenal.guidedrocket", "GUIDED ROCKET", VanillaWeapon.Rocket)
            {
                Category = "explosives",
                Description = "Hold attack to steer the rocket."
            };
            d.Stats.Add("DAMAGE", "UP TO 70");
            d.Rarity = 2;
            d.Ammo = 2;
            d.Cooldown = 1.1f;
            d.Model = model;
            d.Behaviour = typeof(GuidedRocketBehaviour);
            return d;
        }
    }

    /// <summary>Fires the rocket and keeps track of whether it is still being steered.</summary>
    internal sealed class GuidedRocketBehaviour : WeaponBehaviour
    {
        /// <summary>The rocket in the air.</summary>
        internal RocketShot Flying;

        /// <summary>True while the trigger is still held on a rocket in the air.</summary>
        internal bool Steering;

        public override bool OnAttack()
        {
            Vector3 aim = Aim;
            // The starting velocity is the aim direction times 17 metres per second.
            RocketShot r = Projectile.Fire<RocketShot>(Owner, Muzzle, aim * GuidedRocket.Speed,
                GuidedRocket.Rocket(), new Color(1f, 0.8f, 0.5f), 0.18f, 0.4f);
            r.Radius = 0.14f;  // slimmer than a normal rocket
            r.Life = GuidedRocket.Life;
            // Direct damage is 0; the listed "UP TO 70" comes from the explosion, not the hit.
            r.Damage = 0f;
            // Pilot lets the rocket read Steering to decide whether to turn toward the aim.
            r.Pilot = this;
            // A new shot replaces the previous one as the rocket being steered.
            Flying = r;
            Steering = true;
            Sounds.Play(Owner, Snd.Launch, 1f);
            // Recoil pushes the owner back along the aim at a strength of 5.
            Moves.Push(Owner, -aim * 5f);
            return true;
        }

        public override void OnAttackReleased(float heldFor)
        {
            // Releasing the trigger stops steering; the rocket keeps flying until its life runs
            // out.
            Steering = false;
        }

        public override void OnUnequip()
        {
            // Unequipping also stops steering, so a dropped launcher no longer guides its rocket.
            Steering = false;
        }
    }
}
