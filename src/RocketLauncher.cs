/*
 * Defines a steerable rocket projectile and the jetpack gadget. RocketShot turns its velocity
 * toward the owner's aim only while its pilot is steering, still holds the weapon, and still names
 * this rocket as the one in flight. Every way the rocket can end leads into Boom. JetpackBehaviour
 * turns holding and releasing attack into a burning flag, and FixedUpdate acts on that flag: it
 * drains fuel, pushes the owner's body parts along the aim, and draws the exhaust.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // the rocket glides where the pilot points
    internal sealed class RocketShot : Projectile
    {
        /// <summary>
        /// While Pilot is null the rocket is never steered.
        /// </summary>
        public GuidedRocketBehaviour Pilot;
        private AudioSource loop;
        private float smokeAt;

        protected override void Spawned()
        {
            loop = gameObject.AddComponent<AudioSource>();
            loop.clip = Snd.RocketLoop;
            loop.loop = true;
            loop.spatialBlend = 0f;
            loop.volume = 0.5f;
            loop.Play();
        }

        protected override void Tick(float dt)
        {
            if (Pilot != null && Pilot.Steering && Pilot.Flying == this && Pilot.IsHeld
                && !Players.IsDead(Owner))
            {
                Vector3 want = Players.Aim(Owner) * 17f;
                // A maxMagnitudeDelta of 0 keeps the current speed, so the 17 only supplies a
                // direction. The turn is capped at 230° per second, about 4.6° in a 0.02 s step.
                Velocity = Vector3.RotateTowards(Velocity, want, 230f * Mathf.Deg2Rad * dt, 0f);
            }
            if (Time.time >= smokeAt)
            {
                smokeAt = Time.time + 0.04f;
                Fx.Flash(transform.position - Velocity.normalized * 0.3f,
                    new Color(1f, 0.7f, 0.3f), 0.35f, 0.15f);
            }
        }

        protected override void OnHitPlayer(PlayerHit h) { Boom(); }
        protected override void OnHitWall(RaycastHit h) { Boom(); }
        protected override void OnHitObject(Rigidbody rb, RaycastHit h) { Boom(); }
        protected override void OnExpire() { Boom(); }

        private void Boom()
        {
            // Four callbacks lead here. This check stops a rocket already marked Dead from
            // exploding a second time.
            if (Dead) return;
            Vector3 at = transform.position;
            // Flying is cleared only while it still points at this rocket, so a newer rocket keeps
            // its pilot. The position was read before Die.
            if (Pilot != null && Pilot.Flying == this) Pilot.Flying = null;
            Die();
            Blast.Game(at, Owner, 1.2f, 7f, 0.6f);
            RareFx.Sparks(at, new Color(1f, 0.6f, 0.25f), 8, 2.2f, 0.3f);
        }
    }

    // A rocket-propelled harness. Hold attack and fly where you aim until the
    // fuel runs out.
    internal static class Jetpack
    {
        /// <summary>
        /// Fuel is refilled on every equip. Thrust is applied as an acceleration, so every pushed
        /// body part gets the same 58 whatever its mass.
        /// </summary>
        public const float Fuel = 4f;             // seconds of burn
        public const float Thrust = 58f;          // acceleration while held
        public static readonly Color Flame = new Color(1f, 0.55f, 0.15f);

        public static WeaponDefinition Define()
        {
            WeaponModel m = new WeaponModel
            {
                Grip = new Vector3(0f, -0.05f, 0f),
                Muzzle = new Vector3(0f, 0.02f, -0.42f)
            };
            m.Box(new Vector3(0f, -0.12f, 0f), new Vector3(0.07f, 0.20f, 0.09f), shadow: true);     // grip
            m.Cylinder(new Vector3(0f, 0.08f, -0.05f), 0.22f, 0.55f, color: new Color(0.55f, 0.55f, 0.6f));
            m.Box(new Vector3(0f, 0.08f, -0.36f), new Vector3(0.14f, 0.16f, 0.12f), shadow: true);   // bell housing
            m.Glow(new Vector3(0f, 0.08f, -0.43f), new Vector3(0.10f, 0.10f, 0.03f), Flame, 2.5f, shadow: false);
            m.Box(new Vector3(0f, 0.08f, 0.24f), new Vector3(0.12f, 0.14f, 0.05f), shadow: true).Paint("gray"); // tank
            var r = new WeaponDefinition("arsenal.jetpack", "JETPACK", VanillaWeapon.Gun)
            {
                Category = "gadgets",
                Description = "Hold attack to fly where you aim.",
                Rarity = 5,
                Ammo = 99,
                Model = m,
                Behaviour = typeof(JetpackBehaviour)
            };
            r.Stats.Add("DAMAGE", "");
            r.Stats.Add("FIRE RATE", "HOLD");
            return r;
        }
    }

    internal sealed class JetpackBehaviour : WeaponBehaviour
    {
        private float fuel;
        private float flameAt;
        private bool burning;
        private AudioSource loop;

        public override void OnEquip()
        {
            fuel = Jetpack.Fuel;
            if (loop == null)
            {
                loop = gameObject.AddComponent<AudioSource>();
                loop.clip = Snd.JetLoop;
                loop.loop = true;
                loop.playOnAwake = false;
                loop.spatialBlend = 0f;
                loop.volume = 0.6f;
            }
        }

        public override void OnUnequip() { burning = false; if (loop != null) loop.Stop(); }

        // holding the trigger is the burn, so firing itself does nothing
        public override bool OnAttack() { return true; }
        /// <summary>
        /// burning stays false once fuel is spent, so holding longer adds nothing.
        /// </summary>
        public override void OnAttackHeld(float seconds) { burning = fuel > 0f; }
        public override void OnAttackReleased(float heldFor) { burning = false; }

        private void FixedUpdate()
        {
            if (!IsHeld) return;
            if (loop != null)
            {
                // The sound follows burning before the early return below, so it stops in the same
                // step that burning ends.
                if (burning && !loop.isPlaying) loop.Play();
                else if (!burning && loop.isPlaying) loop.Stop();
            }
            if (!burning) return;
            fuel -= Time.fixedDeltaTime;
            // When the 4 s are used up, the weapon is dropped in that step and no thrust is
            // applied.
            if (fuel <= 0f) { burning = false; Drop(); return; }

            // Tilts the push upward. A level aim of (0, 0, 1) becomes (0, 0.35, 1), which
            // normalises to about (0, 0.33, 0.94), so even a level aim climbs.
            Vector3 dir = (Aim + Vector3.up * 0.35f).normalized;
            // bleed the fall off, since this is a flight and not a hover
            RigidbodySettings settings = Owner.GetComponent<RigidbodySettings>();
            if (settings != null && settings.dragHandlers != null)
                foreach (DragHandler h in settings.dragHandlers)
                    if (h != null) h.setDragNow(0.4f);
            // Only non-kinematic rigidbodies that carry a BodyPart receive thrust.
            foreach (Rigidbody rb in Players.Bodies(Owner))
            {
                if (rb.isKinematic) continue;
                if (rb.GetComponent<BodyPart>() == null) continue;
                rb.AddForce(dir * Jetpack.Thrust, ForceMode.Acceleration);
            }
            // keep the body out of the ground-contact handling while airborne
            CharacterInformation ci = Owner.GetComponent<CharacterInformation>();
            // Max can only raise sinceGrounded, to at least 0.3 on each burning step.
            if (ci != null) ci.sinceGrounded = Mathf.Max(ci.sinceGrounded, 0.3f);

            if (Time.time >= flameAt)
            {
                // Draws an exhaust line every 0.03 s from the muzzle, opposite the aim with random
                // spread and a length between 0.5 and 0.9.
                flameAt = Time.time + 0.03f;
                Vector3 nozzle = Muzzle;
                Vector3 back = -Aim;
                Fx.Line("WF Jet", nozzle, nozzle + (back + Random.insideUnitSphere * 0.2f).normalized
                    * Random.Range(0.5f, 0.9f),
                    Jetpack.Flame, 0.16f, 0.12f, 2.8f);
            }
        }
    }
}
