/*
 * Defines a sentry gadget. TurretBehaviour.OnAttack places a Sentry 1.2 units ahead of or behind
 * the owner along z, chosen by the sign of the aim's z, and sets its arming delay, lifetime,
 * per-owner limit and facing. Placed finds the gunBody and gunBarrel parts that Look names and
 * points them at the initial facing. Each Tick, an armed sentry with a living owner turns toward
 * the nearest visible non-owner within Range and fires a rifle shot through GameShots once its
 * cooldown has passed and its aim is close enough. OnExpire flashes, plays a sound and removes the
 * sentry.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    internal static class Turret
    {
        public const float Range = 15f;
        public const float Rate = 0.42f;
        public const float Life = 7f;

        /// <summary>
        /// The names gunBody and gunBarrel must match the paths that Sentry.Placed looks up.
        /// Without them, Point cannot move those parts.
        /// </summary>
        public static WeaponModel Look() => new WeaponModel()
            .Box(new Vector3(0f, 0.25f, -0.28f), new Vector3(0.06f, 0.56f, 0.06f), -25f)
            .Box(new Vector3(0f, 0.25f, 0.28f), new Vector3(0.06f, 0.56f, 0.06f), 25f)
            .Box(new Vector3(0f, 0.25f, 0f), new Vector3(0.06f, 0.5f, 0.06f))
            .Box(new Vector3(0f, 0.52f, 0f), new Vector3(0.12f, 0.12f, 0.24f))
            .Box(new Vector3(0f, 0.7f, 0f), new Vector3(0.18f, 0.26f, 0.4f)).Named("gunBody")
            .Cylinder(new Vector3(0f, 0.73f, 0.4f), 0.08f, 0.45f).Named("gunBarrel");

        public static WeaponDefinition Define()
        {
            var model = new WeaponModel { Grip = new Vector3(0f, -0.06f, -0.05f), Muzzle = new Vector3(0f, 0.05f, 0.4f) };
            model.Box(new Vector3(0f, -0.15f, -0.05f), new Vector3(0.06f, 0.16f, 0.07f));
            model.Box(new Vector3(0f, 0.02f, 0.1f), new Vector3(0.13f, 0.2f, 0.42f));
            model.Cylinder(new Vector3(0f, 0.06f, 0.4f), 0.06f, 0.2f);
            model.Glow(new Vector3(0f, 0.1f, -0.06f), new Vector3(0.14f, 0.04f, 0.06f), new Color(0.3f, 1f, 0.4f), 2f);

            var def = new WeaponDefinition("arsenal.turret", "TURRET", VanillaWeapon.SmallShotgun)
            {
                Category = "gadgets",
                Description = "A sentry that shoots the nearest enemy for seven seconds.",
                Rarity = 4,
                Ammo = 1,
                Cooldown = 0.5f,
                Model = model,
                Behaviour = typeof(TurretBehaviour)
            };
            def.Stats.Add("DAMAGE", "14 A SHOT, 7 S");
            return def;
        }
    }

    internal sealed class TurretBehaviour : WeaponBehaviour
    {
        public override bool OnAttack()
        {
            Vector3 at = Players.Center(Owner) + new Vector3(0f, 0f, Aim.z >= 0 ? 1.2f : -1.2f);
            var s = Deployable.Place<Sentry>(Owner, at, model: Turret.Look(), follow: true, stackOffset: new Vector3(0f, 0.88f, -0.12f));
            s.ArmTime = 0.6f;
            s.Life = Turret.Life;
            s.TriggerRadius = 0f;
            s.MaxPerOwner = 1;
            s.Facing = Aim.z >= 0 ? 1f : -1f;
            Sounds.Play(Owner, Snd.Deploy, 1f);
            return true;
        }
    }

    internal sealed class Sentry : Deployable
    {
        public float Facing = 1f;

        private Transform body, barrel;
        private float next;
        private Vector3 aim;

        protected override void Placed()
        {
            body = transform.Find("Look/gunBody");
            barrel = transform.Find("Look/gunBarrel");
            aim = new Vector3(0f, 0f, Facing);
            Point(aim);
        }

        protected override void Tick()
        {
            // Nothing happens before arming or after the owner is gone.
            if (!Armed || Owner == null) return;

            Vector3 eye = transform.position + Vector3.up * 0.72f;

            Controller target = null;
            // best starts at Range, so only targets strictly closer than 15 units count.
            float best = Turret.Range;
            foreach (var p in Players.Alive)
            {
                if (p == Owner) continue;
                float d = Vector3.Distance(Players.Center(p), eye);
                if (d < best && Moves.LineOfSight(eye, Players.Center(p))) { best = d; target = p; }
            }
            if (target == null) return;

            Vector3 to = Players.Center(target) - eye;
            // With x zeroed, the sentry turns only within the y–z plane.
            to.x = 0f;
            // This is frame-rate-independent easing. At 60 fps, dt ≈ 0.0167, so 1 − exp(−0.2) ≈
            // 0.18 of the remaining angle is closed each frame.
            aim = Vector3.Slerp(aim, to.normalized, 1f - Mathf.Exp(-12f * Time.deltaTime));
            Point(aim);

            // Vector3.Angle ignores magnitude, so the unnormalised vector works here. At Rate 0.42
            // the sentry fires about 2.4 shots per second once it is within 12 degrees.
            if (Time.time < next || Vector3.Angle(aim, to) > 12f) return;
            next = Time.time + Turret.Rate;

            Vector3 origin = eye + aim * 0.65f;
            // The random offset of at most 0.03 on the unit aim vector adds a small spread.
            GameShots.Fire(VanillaWeapon.Rifle, Owner, origin, aim + Random.insideUnitSphere * 0.03f);
            Sounds.Play(Owner, VanillaWeapon.Rifle, volume: 0.6f);
            Fx.Flash(origin, new Color(1f, 0.8f, 0.4f), 0.4f, 0.06f);
        }

        private void Point(Vector3 dir)
        {
            // LookRotation of a near-zero vector has no usable direction, so such input is
            // skipped.
            if (dir.sqrMagnitude < 0.0001f) return;
            var rot = Quaternion.LookRotation(dir);
            Vector3 eye = transform.position + Vector3.up * 0.7f;
            if (body != null) { body.rotation = rot; body.position = eye; }
            if (barrel != null)
            {
                barrel.rotation = rot * Quaternion.Euler(90f, 0f, 0f);
                // The barrel sits 0.03 above the eye and 0.4 along the aim, so it stays in front
                // of the body as the body rotates.
                barrel.position = eye + Vector3.up * 0.03f + dir.normalized * 0.4f;
            }
        }

        protected override void OnExpire()
        {
            Fx.Flash(transform.position + Vector3.up * 0.4f, Color.white, 0.8f, 0.15f);
            Sounds.Play(Owner, Snd.Fizzle, 0.6f);
            Remove();
        }
    }
}
