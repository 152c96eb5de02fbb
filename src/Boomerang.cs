/*
 * Defines a returning throwing weapon. The held behaviour fires one BoomerangShot, hides itself
 * and keeps the shot in Out, while the shot points back to it through Home. Each tick the shot
 * first checks its thrower. If the thrower is alive but no longer holds this behaviour, the shot
 * just dies. If the thrower is missing or dead, the shot falls as a pickup. Otherwise it brakes
 * for 0.34 s, then steers to the thrower's torso and calls Caught within 1.3 units; falling,
 * including on expiry, calls Lost instead.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // Boomerang.
    // Thrown out, slows down, then homes back to the thrower's torso. Falls as a pickup
    // when the thrower is gone or it stays out too long.

    internal static class Boomerang
    {
        public const float Speed = 24f;            // launch speed
        public const float Pull = 42f;             // homing acceleration
        public const float MaxSpeed = 30f;
        public const float Damage = 30f;
        public const float Push = 7f;
        public const float MaxFlight = 3.2f;       // abandoned after this

        public static WeaponModel Shape(bool held)
        {
            WeaponModel m = new WeaponModel { Grip = new Vector3(0f, 0f, -0.05f), Muzzle = new Vector3(0f, 0.1f, 0.3f) };
            // The thrown copy is shifted by (0, -0.12, -0.25) from the held layout; the boxes are
            // otherwise identical.
            Vector3 o = held ? Vector3.zero : new Vector3(0f, -0.12f, -0.25f);
            m.Box(o + new Vector3(0f, 0f, 0.22f), new Vector3(0.07f, 0.1f, 0.52f));
            m.Box(o + new Vector3(0f, 0.16f, 0.42f), new Vector3(0.07f, 0.1f, 0.42f), -70f);
            m.Box(o + new Vector3(0f, 0f, 0.46f), new Vector3(0.075f, 0.11f, 0.08f)).Paint("gray");
            return m;
        }

        public static WeaponDefinition Define()
        {
            WeaponDefinition def = new WeaponDefinition("arsenal.boomerang", "BOOMERANG", VanillaWeapon.Bat);
            def.Category = "gadgets";
            def.Description = "Comes back. Catch it to throw again.";
            def.Stats.Add("DAMAGE", "30 EACH WAY");
            def.Rarity = 6;
            def.Ammo = 99;
            def.Cooldown = 0.25f;
            def.Model = Shape(true);
            def.Behaviour = typeof(BoomerangBehaviour);
            def.DrawSounds = new AudioClip[] { Snd.Grab };
            return def;
        }
    }

    internal sealed class BoomerangBehaviour : WeaponBehaviour
    {
        /// <summary>
        /// The shot in flight, or null. While it is set, attacks fire nothing and the held model
        /// stays hidden.
        /// </summary>
        internal BoomerangShot Out;

        private void Awake() { CountsAttackAsShot = false; }

        public override bool OnAttack()
        {
            // Only one boomerang can be out at a time.
            if (Out != null) { return true; }
            BoomerangShot shot = Projectile.Fire<BoomerangShot>(Owner, Muzzle, Aim * Boomerang.Speed,
                Boomerang.Shape(false), null, 0.12f, 0.15f);
            shot.Radius = 0.3f;
            shot.Damage = Boomerang.Damage;
            shot.Push = Boomerang.Push;
            shot.Pierce = true;
            // Life caps the flight; when it runs out, OnExpire makes the shot fall as a pickup.
            shot.Life = Boomerang.MaxFlight;
            shot.FaceVelocity = false;
            shot.OwnerGrace = 99f;   // stays tied to the wielder while it comes back, until held again
            shot.Home = this;
            Out = shot;
            SetVisible(false);
            Sounds.Play(Owner, Snd.Whoosh, 0.8f);
            return true;
        }

        internal void Caught()
        {
            Out = null;
            SetVisible(true);
            Sounds.Play(Owner, Snd.Catch, 1f);
        }

        internal void Lost()
        {
            // the thrown one fell as a pickup: let go of the held one
            Out = null;
            SetVisible(true);
            // Disarms only if the weapon is still held, because the thrown boomerang now exists as
            // a separate pickup.
            if (IsHeld) { Fighting.Dissarm(); }
        }

        public override void OnEquip()
        {
            SetVisible(true);
            Out = null;
        }
    }

    internal sealed class BoomerangShot : Projectile
    {
        public BoomerangBehaviour Home;
        private bool returning;
        private float spin;
        private float whirrAt;

        protected override void Tick(float dt)
        {
            // spin about the X axis
            spin += dt * 1300f;
            transform.rotation = Quaternion.Euler(spin, 0f, 0f);

            // whirr while in the air
            if (Time.time >= whirrAt) { whirrAt = Time.time + 0.17f; Sounds.Play(Owner, Snd.Spin, 0.45f); }

            // This check runs before the dead-owner case. An owner who is alive but no longer
            // holds this behaviour, or a null Home, ends the shot with no pickup and no callback.
            if (Owner != null && !Players.IsDead(Owner) && (Home == null || !Home.IsHeld))
            {
                // no longer held by the thrower
                Die(); return;
            }
            // With no living owner there is nothing to return to, so the shot drops as a pickup.
            if (Owner == null || Players.IsDead(Owner))
            {
                Fall();
                return;
            }

            // head for the thrower's torso within the fight plane
            Vector3 target = Players.Center(Owner) - transform.position;
            target.x = 0f;

            // Homing starts at 0.34 s whatever the returning flag says. The flag only records that
            // hits were already cleared for the return leg.
            if (Age > 0.34f)
            {
                if (!returning)
                {
                    returning = true;
                    // Clearing hits lets the return pass damage players already struck on the way
                    // out.
                    ClearHits();
                }
                // siphon: speed gained along the way carries into the return and keeps climbing
                float cap = Mathf.Min(Boomerang.MaxSpeed, Velocity.magnitude + Boomerang.Pull * dt);
                Vector3 wanted = target.normalized * cap;
                // Steering stiffens from 3 to 12 over 0.6 s of homing. At Age 0.64 the turn rate
                // is 7.5, so with dt 0.02 the velocity moves about 14% toward the wanted velocity
                // each tick, independent of frame rate.
                float turn = Mathf.Lerp(3f, 12f, Mathf.Clamp01((Age - 0.34f) / 0.6f));
                Velocity = Vector3.Lerp(Velocity, wanted, 1f - Mathf.Exp(-turn * dt));

                if (target.magnitude < 1.3f)
                {
                    // Home cannot be null here, because the holder check above would already have
                    // ended the shot.
                    Home.Caught();
                    Die();
                    return;
                }
            }
            else
            {
                // Each tick at dt 0.02 keeps 95.6% of the speed, which brings the 24 launch speed
                // down to about 11 by 0.34 s.
                Velocity *= 1f - 2.2f * dt;   // slow down for the turnaround
            }
        }

        protected override void OnHitPlayer(PlayerHit h)
        {
            if (h.Victim == Owner) { return; }
            if (Hits.Damage(Owner, h, Damage, Velocity, Push, false))
            {
                Sounds.Play(Owner, Snd.BatHit, 0.8f);
                Fx.Flash(h.Point, Color.white, 0.7f, 0.12f);
            }
        }

        protected override void OnHitWall(RaycastHit h)
        {
            // bounces off and starts heading home
            Bounce(h, 0.6f);
            if (!returning) { returning = true; ClearHits(); }
            Sounds.Play(Owner, Snd.Clank, 0.4f);
        }

        protected override void OnHitObject(Rigidbody rb, RaycastHit h)
        {
            // Gives the object an impulse of twice the shot's velocity and sends the shot back at
            // 60% speed.
            rb.AddForceAtPosition(Velocity * 2f, h.point, ForceMode.Impulse);
            Velocity *= -0.6f;
        }

        protected override void OnBlocked(Controller by)
        {
            BlockHandler bh = by.GetComponent<BlockHandler>();
            if (bh != null) { bh.DoBlock(); }
            // The shot is reflected at 80% speed and marked as returning, with hits cleared so it
            // can strike again.
            Velocity = -Velocity * 0.8f;
            returning = true;
            ClearHits();
        }

        protected override void OnExpire()
        {
            Fall();
        }

        private void Fall()
        {
            // Guard so a shot that is already dead cannot drop a second pickup or call Lost twice.
            if (Dead) { return; }
            WeaponInfo info = WeaponRegistry.Get("arsenal.boomerang");
            // A pickup spawns only if the shot was thrown in this level (level time exceeds its
            // age), a fight or menu is active, and the registry has a pickup prefab. Lost and Die
            // run either way.
            if (Time.timeSinceLevelLoad > Age && (GameManager.inFight || GameManager.stillInMenu)
                && info != null && info.PickupPrefab != null)
            {
                GameObject pickup = UnityEngine.Object.Instantiate(info.PickupPrefab, transform.position, Quaternion.identity);
                if (pickup.GetComponent<RemoveOnLevelChange>() == null) { pickup.AddComponent<RemoveOnLevelChange>(); }
            }
            if (Home != null) { Home.Lost(); }
            Die();
        }

        private void ClearHits()
        {
            ResetHits();
        }
    }
}
