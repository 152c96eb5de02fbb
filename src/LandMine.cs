/*
 * Builds the land mine and the stages it passes through. Firing tosses a harmless, spinning
 * MineToss. The toss plants a Mine when it touches an object, lands on a mostly upward-facing
 * surface, or expires after 3 seconds; steeper surfaces bounce it. A planted Mine arms after a
 * second, then a player coming near starts a 0.22-second fuse before it removes itself and
 * explodes.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    /// <summary>LAND MINES. Throw them: they plant on floors and objects, bounce off walls, arm after a</summary>
    /// <summary>moment, then blow up shortly after anyone comes close.</summary>
    internal static class LandMine
    {
        /// <summary>
        /// Returns a new model on every call, so each toss and each planted mine gets its own
        /// instance.
        /// </summary>
        public static WeaponModel Mine() => new WeaponModel()
            .Box(new Vector3(0f, 0.05f, 0f), new Vector3(0.12f, 0.10f, 0.62f), 0f)
            .Box(new Vector3(0f, 0.11f, 0f), new Vector3(0.10f, 0.04f, 0.36f)).Paint("gray")
            .Box(new Vector3(0f, 0.025f, 0.34f), new Vector3(0.10f, 0.05f, 0.08f))
            .Box(new Vector3(0f, 0.025f, -0.34f), new Vector3(0.10f, 0.05f, 0.08f));

        public static WeaponDefinition Define()
        {
            var model = new WeaponModel { Grip = new Vector3(0f, -0.06f, -0.05f), Muzzle = new Vector3(0f, 0.04f, 0.30f) };
            model.Box(new Vector3(0f, -0.12f, -0.05f), new Vector3(0.06f, 0.16f, 0.08f));     // handle
            model.Box(new Vector3(0f, 0f, 0.12f), new Vector3(0.12f, 0.10f, 0.62f));          // tube
            model.Box(new Vector3(0f, 0.06f, 0.12f), new Vector3(0.10f, 0.04f, 0.36f)).Paint("gray");
            model.Glow(new Vector3(0f, 0.09f, 0.12f), new Vector3(0.08f, 0.03f, 0.08f),
                new Color(1f, 0.25f, 0.2f), 2f);

            var def = new WeaponDefinition("arsenal.landmine", "LAND MINES", VanillaWeapon.Uzi)
            {
                Category = "gadgets", Description = "Never go off under you.",
                Rarity = 6, Ammo = 3, Cooldown = 0.45f, Model = model, Behaviour = typeof(LandMineBehaviour),
            };
            def.Stats.Add("DAMAGE", "UP TO 55");
            return def;
        }
    }

    internal sealed class LandMineBehaviour : WeaponBehaviour
    {
        public override bool OnAttack()
        {
            var aim = Aim;
            // Aim becomes a lob: y = max(aim.y, -0.6) * 6 + 4, z = aim.z * 7, x = 0. Aiming level
            // (0, 0, 1) gives (0, 4, 7). Aiming straight down still gives y = 0.4, so the clamp
            // keeps every throw slightly rising.
            var toss = new Vector3(0f, Mathf.Max(aim.y, -0.6f) * 6f + 4f, aim.z * 7f);
            var m = Projectile.Fire<MineToss>(Owner, Muzzle, toss, LandMine.Mine(),
                null, 0.12f, 0.15f);
            m.Gravity = 1.1f;
            m.Radius = 0.15f;
            m.Life = 3f; // if it lands nowhere it plants itself where it is
            m.Damage = 0f; // harmless in flight
            m.Blockable = false;
            m.FaceVelocity = false;
            Sounds.Play(Owner, Snd.Toss);
            return true;
        }
    }

    internal sealed class MineToss : Projectile
    {
        private float spin;

        protected override void Tick(float dt)
        {
            // The angle accumulates, so the mine keeps tumbling at 600 degrees per second about
            // the x axis.
            spin += dt * 600f;
            transform.rotation = Quaternion.Euler(spin, 0f, 0f);
        }

        protected override void OnHitPlayer(PlayerHit h) => Velocity *= 0.3f;     // too light to hurt, it only slows

        protected override void OnHitObject(Rigidbody rb, RaycastHit h) => Plant(h.point);

        protected override void OnHitWall(RaycastHit h)
        {
            // A normal with y above 0.45 means a surface tilted less than about 63 degrees from
            // level, which plants the mine. Steeper surfaces bounce it with factor 0.35.
            if (h.normal.y > 0.45f) Plant(h.point); else Bounce(h, 0.35f);   // floors catch it, walls bounce it
        }

        protected override void OnExpire() => Plant(transform.position);      // a floater thrown at nothing

        /// <summary>
        /// Places the planted mine with its timings and a limit of three per owner, then destroys
        /// the toss so only the planted mine remains.
        /// </summary>
        private void Plant(Vector3 at)
        {
            var mine = Deployable.Place<Mine>(Owner, at, LandMine.Mine(), true, new Vector3(0f, 0.15f, 0f));
            mine.ArmTime = 1f;
            mine.Life = 40f;
            mine.TriggerRadius = 0.85f;
            mine.MaxPerOwner = 3;
            Die();
        }
    }

    /// <summary>A planted mine: silent while it arms, then clicks at anyone coming near and explodes.</summary>
    internal sealed class Mine : Deployable
    {
        /// <summary>
        /// A negative value means no fuse is running. Once set, later approaches return early, so
        /// the fuse is never restarted.
        /// </summary>
        private float boomAt = -1f;

        protected override void OnArmed() => Sounds.Play(Owner, Snd.MineArm, 0.7f);

        protected override void OnPlayerNear(Controller c)
        {
            if (boomAt >= 0f) return;
            boomAt = Time.time + 0.22f;
            Sounds.Play(c, Snd.Click);
            Fx.Flash(transform.position + Vector3.up * 0.15f, Color.white, 0.6f, 0.15f);
        }

        protected override void Tick()
        {
            // The blast point is read before Remove, 0.3 above the mine.
            if (boomAt < 0f || Time.time < boomAt) return;
            var at = transform.position + Vector3.up * 0.3f;
            Remove();
            Blast.Game(at, Owner, 0.95f, 5.5f, 0.6f);
        }
    }
}
