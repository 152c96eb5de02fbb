/*
 * Defines a poison dart pistol. Each attack builds a small dart model and fires a fast DartShot
 * along the aim. On a player, the dart deals its direct damage, applies poison credited to the
 * shooter and then removes itself. On a wall, it sticks and is destroyed 2.5 seconds later.
 */
namespace Arsenal
{
    using UnityEngine;
    using WeaponFramework;

    // Ten a second for three seconds.
    internal static class DartPistol
    {
        public static readonly Color Toxic = new Color(0.4f, 1f, 0.3f);
        public const float Speed = 95f;
        public const float Damage = 9f;
        /// <summary>
        /// With 9 on impact plus 10 per second for 3 seconds, a dart whose poison runs its full
        /// time deals 9 + 30 = 39.
        /// </summary>
        public const float PoisonDps = 10f;
        public const float PoisonTime = 3f;

        public static WeaponDefinition Define()
        {
            var m = new WeaponModel { Grip = new Vector3(0f, -0.05f, -0.06f), Muzzle = new Vector3(0f, 0.05f, 0.55f) };
            m.Box(new Vector3(0f, -0.113f, -0.077f), new Vector3(0.07f, 0.245f, 0.09f), 16f);
            m.Box(new Vector3(0f, 0.03f, 0.05f), new Vector3(0.08f, 0.10f, 0.34f));
            m.Cylinder(new Vector3(0f, 0.05f, 0.38f), 0.05f, 0.38f);
            m.Cylinder(new Vector3(0f, -0.04f, 0.20f), 0.06f, 0.20f, 0f, Toxic);
            m.Glow(new Vector3(0f, -0.04f, 0.20f), new Vector3(0.05f, 0.04f, 0.14f), Toxic, 1.8f);
            return new WeaponDefinition("arsenal.dartpistol", "DART PISTOL", default(VanillaWeapon))
            {
                Category = "pistols",
                Description = "Poisons.",
                Stats = { { "DAMAGE", "9 + POISON" } },
                Rarity = 10, Ammo = 8, Cooldown = 0.28f,
                Model = m,
                Behaviour = typeof(DartPistolBehaviour),
            };
        }
    }

    internal sealed class DartPistolBehaviour : WeaponBehaviour
    {
        public override bool OnAttack()
        {
            // A new model is built for each shot: a thin shaft with a non-colliding green tail
            // fin.
            var dart = new WeaponModel()
                .Box(new Vector3(0f, 0f, -0.06f), new Vector3(0.025f, 0.025f, 0.16f))
                .Box(new Vector3(0f, 0f, -0.15f), new Vector3(0.02f, 0.06f, 0.05f),
                     collide: false, color: DartPistol.Toxic);
            var s = Projectile.Fire<DartShot>(Owner, Muzzle, Aim * DartPistol.Speed, dart,
                                              new Color(0.4f, 1f, 0.3f, 0.4f), 0.03f, 0.07f);
            s.Damage = DartPistol.Damage;
            s.Push = 1.5f;
            s.Radius = 0.07f;
            s.Gravity = 0.05f;
            // With a 1.2 s life at 95 units per second, a dart can travel at most about 114 units
            // before it expires.
            s.Life = 1.2f;
            Sounds.Play(Owner, Snd.Pfft, 1f);
            return true;
        }
    }

    internal sealed class DartShot : Projectile
    {
        protected override void OnHitPlayer(PlayerHit h)
        {
            Hits.Damage(Owner, h, Damage, Velocity, Push, false);
            Status.Poison(h.Victim, Owner, DartPistol.PoisonDps, DartPistol.PoisonTime);
            Fx.Flash(h.Point, DartPistol.Toxic, 0.6f, 0.15f);
            Die();
        }

        protected override void OnHitWall(RaycastHit h)
        {
            Stick();
            // A stuck dart stays visible for 2.5 seconds before it is removed.
            Destroy(gameObject, 2.5f);
        }
    }
}
