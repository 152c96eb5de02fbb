/*
 * Builds the arm blades' model and their sword-based definition, and drives the weapon through
 * ArmBladesBehaviour. Normal attacks deal scaled-down damage. A leap starts either from an attack
 * made while airborne or once per press after holding attack for 0.3 s, and each leap is gated by
 * a cooldown. Leap sets the owner's body velocity and opens a time window. During that window
 * FixedUpdate sweeps a sphere ahead of the owner and damages each victim once, with a flag that
 * lifts the slash multiplier. LateUpdate draws a red trail from the blade tip while either the
 * slash window or the leap window is open.
 */
using System.Collections.Generic;
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // Bladed melee weapon.
    // - Normal attacks are fast and deal 0.6x sword damage.
    // - Attacking while airborne is a leap.
    // - Holding attack (0.3s) is a leap along the character's aim:
    //   0.9s cooldown, huge damage (42).
    internal static class ArmBlades
    {
        public const float LeapSpeed = 24f;
        public const float LeapTime = 0.32f; // ~7.7 m
        /// <summary>
        /// Cooldown is measured from the start of one leap to the next, so it includes the 0.32 s
        /// of the leap itself.
        /// </summary>
        public const float LeapCooldown = 0.9f;
        public const float LeapDamage = 42f;
        public const float LeapKnock = 17f;
        public const float HoldToLeap = 0.3f;
        public const float SlashDamage = 0.6f;
        public static readonly Color Chrome = new Color(0.84f, 0.86f, 0.9f);
        public static readonly Color Edge = new Color(1f, 0.12f, 0.18f);

        /// <summary>
        /// True only when both the localized name and the slash sound resolve; Define falls back to
        /// defaults for names and sounds but does not check this itself.
        /// </summary>
        public static bool Available
        {
            get { return Private.Name("armblades", null) != null && Private.Sound("blades_slash", null) != null; }
        }

        public static WeaponDefinition Define()
        {
            WeaponModel m = new WeaponModel();
            // Neutral: blade straight ahead from the hand.
            m.Grip = new Vector3(0f, 0f, -0.06f);
            Color iron = new Color(0.17f, 0.17f, 0.19f);
            m.Box(new Vector3(0f, 0f, -0.13f), new Vector3(0.09f, 0.11f, 0.3f), 0f, iron, true);
            m.Ball(new Vector3(0f, 0.02f, 0.04f), 0.11f, new Color(0.35f, 0.35f, 0.38f), true);
            m.Box(new Vector3(0f, 0.04f, 0.55f), new Vector3(0.03f, 0.15f, 0.96f), 0f, Chrome, true);
            m.Box(new Vector3(0f, 0.01f, 1.09f), new Vector3(0.03f, 0.09f, 0.16f), 0f, Chrome, true)
             .Named("Blade Tip");
            m.Glow(new Vector3(0f, -0.034f, 0.56f), new Vector3(0.036f, 0.012f, 0.92f), Edge, 1.8f, 0f);
            // Red heel plate on the guard (between hand and blade).
            m.Glow(new Vector3(0f, 0.062f, -0.13f), new Vector3(0.095f, 0.016f, 0.14f), Edge, 2.0f, 0f);

            AudioClip[] slashes = PrivateKit.Clips("blades_slash", "blades_slash_2");
            AudioClip draw = Private.Sound("blades_deploy", null);

            WeaponDefinition d = new WeaponDefinition("arsenal.armblades",
                Private.Name("armblades", "ARM BLADES"), VanillaWeapon.Sword);
            d.Category = "melee";
            d.Description = Private.Name("armblades.desc",
                "Fast slashes. Attack in the air or hold attack to leap at them.");
            d.Stats.Add("DAMAGE", "0.6X SWORD, LEAP 42");
            d.Stats.Add("SPEED", "FAST");
            d.Rarity = 3;
            d.Ammo = 40;
            d.Cooldown = 0.26f;
            d.Model = m;
            d.Behaviour = typeof(ArmBladesBehaviour);
            d.ShootSounds = slashes ?? new AudioClip[] { Snd.Whoosh };
            d.DrawSounds = draw != null ? new AudioClip[] { draw } : null;
            // Runs on the spawned weapon. Hold.Lighter is applied first, and the punch multiplier
            // is set only when a PunchForce component is present.
            d.Configure = (Weapon w) =>
            {
                Hold.Lighter(w);
                PunchForce pf = w.GetComponent<PunchForce>();
                if (pf != null) pf.forceMultiplier = 1.6f;
            };
            return d;
        }
    }

    internal sealed class ArmBladesBehaviour : WeaponBehaviour
    {
        /// <summary>
        /// Victims already hit during the current leap; Leap clears the set, so each player can be
        /// cut at most once per leap.
        /// </summary>
        private readonly HashSet<Controller> cut = new HashSet<Controller>();
        /// <summary>
        /// Time.time when the next leap is allowed; it starts at 0, so the first leap is never
        /// blocked.
        /// </summary>
        private float readyAt;
        private float leapUntil;
        /// <summary>
        /// Set once a hold has triggered its leap and cleared on release, so one press gives at
        /// most one hold leap.
        /// </summary>
        private bool holdUsed;
        private Vector3 leapDir;
        /// <summary>
        /// True only while Hits.Damage runs inside FixedUpdate; everywhere else ModifyDamage
        /// applies the 0.6x slash factor.
        /// </summary>
        private bool leapHit;
        private float trailUntil;
        private bool hasTip;
        private Vector3 lastTip;
        private Transform tipMark; // the "Blade Tip" part, when our model is showing

        /// <summary>
        /// Clears the leap window and hold latch so a weapon re-equipped mid-leap or mid-hold
        /// starts idle; the cooldown in readyAt is kept.
        /// </summary>
        public override void OnEquip()
        {
            leapUntil = 0f;
            holdUsed = false;
        }

        public override float ModifyDamage(Controller victim, float damage)
        {
            // Slashes are 0.6x; the leap hit is full power.
            return leapHit ? damage : damage * ArmBlades.SlashDamage;
        }

        public override bool OnAttack()
        {
            // Our model draws the red trail after the slash (see LateUpdate).
            trailUntil = Time.time + 0.24f;
            // Clearing hasTip makes the next LateUpdate only record a starting point, so no
            // segment joins the previous swing to this one.
            hasTip = false;
            // Off the ground for more than 0.15 s: the attack is a leap.
            if (PrivateKit.SinceGrounded(Owner) > 0.15f) Leap();
            // The airborne test is the reverse of Leap's grounded test, so a leap from here always
            // counts as not grounded and gets no floor clearance.
            return false;
        }

        /// <summary>
        /// The tip lookup includes inactive children and is cached after the first match; when no
        /// part has that name it searches again on every call.
        /// </summary>
        private Transform TipMark()
        {
            if (tipMark == null)
            {
                foreach (Transform t in GetComponentsInChildren<Transform>(true))
                {
                    if (t.name == "Blade Tip") { tipMark = t; break; }
                }
            }
            return tipMark;
        }

        private void LateUpdate()
        {
            // The trail lasts 0.24 s after a slash, or until the leap ends if that is later, and
            // stops at once when the weapon is not held.
            if (Time.time >= trailUntil || !IsHeld) { hasTip = false; return; }
            // Without a named tip part, a point 1.15 m along the weapon's local forward stands in
            // for the tip.
            Vector3 tip = Fx.Front(TipMark() != null ? TipMark().position
                : transform.TransformPoint(new Vector3(0f, 0f, 1.15f)));
            if (PortalBullets.Bench && !hasTip) Plugin.Log.LogInfo("Blade trail from " + tip
                + (TipMark() != null ? " (tip part)" : " (weapon)"));
            // Segments shorter than 2 cm (0.0004 squared) are skipped, but lastTip still advances,
            // so the next segment starts from the current tip.
            if (hasTip && (tip - lastTip).sqrMagnitude > 0.0004f)
            {
                Fx.Line("Arsenal Blade Trail", lastTip, tip, new Color(1f, 0.15f, 0.2f, 0.85f), 0.1f, 0.15f, 2.6f);
                Fx.Line("Arsenal Blade Trail", lastTip, tip, new Color(1f, 0.85f, 0.85f, 0.7f), 0.03f, 0.1f, 2f);
            }
            lastTip = tip;
            hasTip = true;
        }

        public override void OnAttackHeld(float seconds)
        {
            // Hold leaps still go through Leap's cooldown and death checks; holdUsed is set even
            // when those checks reject the leap.
            if (!holdUsed && seconds >= ArmBlades.HoldToLeap) { holdUsed = true; Leap(); }
        }

        public override void OnAttackReleased(float heldFor)
        {
            holdUsed = false;
        }

        private void Leap()
        {
            // The cooldown is stamped before any movement, so a rejected call here does not use it
            // up.
            if (Time.time < readyAt || Owner == null || Players.IsDead(Owner)) return;
            readyAt = Time.time + ArmBlades.LeapCooldown;
            Vector3 dir = Aim;
            dir.x = 0f;
            // Aiming nearly straight along x flattens to almost nothing, so the leap falls back to
            // world forward instead of normalizing a tiny vector.
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
            dir.Normalize();
            // Grounded within the last 0.15 s.
            bool grounded = PrivateKit.SinceGrounded(Owner) <= 0.15f;
            if (grounded && dir.y < 0.1f) // looking down while grounded: clear the floor
            {
                // Example: a grounded aim of (0, -0.5, 0.87) becomes (0, 0.1, 0.87), which
                // normalizes to about (0, 0.114, 0.993).
                dir.y = 0.1f;
                dir.Normalize();
            }
            leapDir = dir;
            leapUntil = Time.time + ArmBlades.LeapTime;
            // The trail is stretched to cover the whole leap, and a longer slash window is kept.
            trailUntil = Mathf.Max(trailUntil, leapUntil);
            cut.Clear();
            // Drop the owner's drag so the leap carries.
            RigidbodySettings settings = Owner.GetComponent<RigidbodySettings>();
            if (settings != null && settings.dragHandlers != null)
            {
                foreach (DragHandler h in settings.dragHandlers)
                {
                    if (h != null) h.setDragNow(0f);
                }
            }
            // LeapSpeed along the flattened aim plus a flat 3 m/s upward. Over LeapTime that is
            // about 24 * 0.32 = 7.7 m of travel.
            Vector3 v = dir * ArmBlades.LeapSpeed + Vector3.up * 3f;
            foreach (Rigidbody rb in Players.Bodies(Owner))
            {
                // Only non-kinematic rigidbodies with a BodyPart get the velocity, so every limb
                // moves together and no limb drags against the rest.
                if (!rb.isKinematic && rb.GetComponent<BodyPart>() != null) rb.velocity = v;
            }
            Fx.Ghosts(Owner, -dir * 0.6f, 3, ArmBlades.Edge);
            Sounds.Play(Owner, Private.Sound("blades_lunge", Snd.HeavyWhoosh), 0.9f);
        }

        private void FixedUpdate()
        {
            // The sweep runs only inside the leap window that Leap opened.
            if (Time.time >= leapUntil || Owner == null) return;
            // Sweep along the dash (and a bit ahead) at the player's height.
            Vector3 origin = Players.Center(Owner);
            // The sphere is 1.3 m in radius, centred 0.6 m ahead of the owner's centre along the
            // leap, so it reaches targets just before the body does.
            foreach (PlayerHit hit in Hits.InRadius(Owner, origin + leapDir * 0.6f, 1.3f, false))
            {
                if (cut.Contains(hit.Victim) || Players.IsDead(hit.Victim)) continue;
                cut.Add(hit.Victim);
                // The finally block resets leapHit even if Damage throws, so later slashes are not
                // left at full damage.
                leapHit = true;
                try { Hits.Damage(Owner, hit, ArmBlades.LeapDamage, leapDir, 0f, true); }
                finally { leapHit = false; }
                Moves.Push(hit.Victim, (leapDir + Vector3.up * 0.45f).normalized * ArmBlades.LeapKnock);
                Fx.Slash(hit.Point, leapDir, ArmBlades.Edge, 1.6f, 0.3f);
                Fx.Slash(hit.Point, Quaternion.AngleAxis(70f, Vector3.right) * leapDir, ArmBlades.Chrome, 1.2f, 0.25f);
                Sounds.Play(Owner, Private.Sound("blades_slash", Snd.Slam), 1f);
                Fx.Shake(leapDir * 0.6f);
                if (PortalBullets.Bench) Plugin.Log.LogInfo("Blade leap cut P" + (hit.Victim.playerID + 1) + ".");
            }
        }
    }
}
