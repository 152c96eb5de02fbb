using System.Collections.Generic;
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    /// <summary>
    /// Grappling hook: a barbed claw rides a rope attached to the muzzle. A direct hit
    /// drags the victim in. Hitting a wall either yanks the owner towards it, or, while
    /// the trigger is still held, hangs them from a spring joint; holding reels in and
    /// releasing detaches. The alt button cuts a hook that is still flying.
    /// </summary>
    internal sealed class GrapplingHookBehaviour : WeaponBehaviour
    {
        /// <summary>
        /// Set while a hook is in flight and cleared by the hook itself when it hits or expires, so
        /// a new shot or the alt button can kill a stale one.
        /// </summary>
        internal HookShot Flying;
        private SpringJoint joint;
        private WeaponFramework.Rope rope;
        private Vector3 anchor;
        private float hangUntil;
        /// <summary>
        /// True from the trigger press until release; Attach reads it to choose between a quick
        /// yank and a hanging swing.
        /// </summary>
        internal bool Holding;

        public override bool OnAttack()
        {
            // A new shot always drops any current swing and rope first, so two joints never pile
            // up on the torso.
            Detach();
            if (Flying != null)
            {
                if (Flying.Rope != null) Flying.Rope.Cut();
                Flying.Die();
            }
            Holding = true;
            var dir = Aim;
            // At 75 units per second with a life of about 0.347 seconds, the claw reaches roughly
            // 26 units before it expires.
            var hook = Projectile.Fire<HookShot>(Owner, Muzzle, dir * 75f,
                GrapplingHook.Claw(), null, 0.12f, 0.15f);
            hook.Life = 0.34666666f;
            hook.Radius = 0.12f;
            hook.Damage = 0f;
            hook.Push = 0f;
            hook.Gravity = 0.1f;
            hook.Gun = this;
            // The rope runs from the muzzle to the flying claw; on impact it is handed on to
            // Attach or Reeled, which then cut it.
            hook.Rope = WeaponFramework.Rope.Between(MuzzleTransform, hook.transform, Vector3.zero,
                new Color(0.12f, 0.12f, 0.12f), 0.04f);
            Flying = hook;
            Sounds.Play(Owner, Snd.GrappleFire, 1f);
            return true;
        }

        public override void OnAttackHeld(float seconds)
        {
            // Reels in at 13 units per second but never shorter than 0.8, so the torso is not
            // pulled into the anchor point.
            if (joint != null)
                joint.maxDistance = Mathf.Max(0.8f, joint.maxDistance - 13f * Time.deltaTime);
        }

        public override void OnAttackReleased(float heldFor)
        {
            // Clearing Holding here means a claw still in flight lands as a quick pull rather than
            // a hang.
            Holding = false;
            Detach();
        }

        public override void OnAltPressed()
        {
            Holding = false;
            Detach();
            if (Flying != null)
            {
                if (Flying.Rope != null) Flying.Rope.Cut();
                Flying.Die();
            }
        }

        public override void OnUnequip() { Holding = false; Detach(); }

        /// <summary>
        /// Called by the claw on a wall hit; takes over the rope and owns its cut from here on.
        /// </summary>
        internal void Attach(Vector3 at, WeaponFramework.Rope r)
        {
            // Cleared first so that a later shot or alt press does not try to kill a claw that is
            // already spent.
            Flying = null;
            var torso = Torso;
            // If the torso is missing or the gun is no longer held, the rope is cut here, since
            // nothing else would ever cut it.
            if (torso == null || !IsHeld)
            {
                if (r != null) r.Cut();
                return;
            }
            anchor = at;
            rope = r;
            if (rope != null) rope.SetEnd(at);
            Sounds.Play(Owner, Snd.Clank, 0.9f);
            Fx.Flash(at, Color.white, 0.6f, 0.12f);
            if (!Holding)
            {
                // Just a fast pull to close the distance.
                var pull = at - torso.position;
                // Depth is zeroed so the pull stays in the play plane.
                pull.x = 0f;
                Moves.Push(Owner, pull.normalized * 15f + Vector3.up * 3f);
                // The rope stays briefly for the visual; with no joint made, Detach only cuts the
                // rope.
                Invoke(nameof(Detach), 0.12f);
                return;
            }
            joint = torso.gameObject.AddComponent<SpringJoint>();
            joint.autoConfigureConnectedAnchor = false;
            // A null connected body pins the joint to a world point, so connectedAnchor is in
            // world space.
            joint.connectedBody = null;
            joint.anchor = Vector3.zero;
            joint.connectedAnchor = at;
            joint.spring = 2500f;
            joint.damper = 40f;
            joint.minDistance = 0f;
            // Starting at 92% of the current distance gives a slight tug on attach instead of a
            // slack rope.
            joint.maxDistance = Vector3.Distance(torso.position, at) * 0.92f;
            joint.enableCollision = true;
            // A hang lasts at most 4 seconds; Update drops it after that, or when the owner dies.
            hangUntil = Time.time + 4f;
            Sounds.Play(Owner, Snd.Reel, 0.6f);
        }

        internal void Detach()
        {
            if (joint != null) Destroy(joint);
            joint = null;
            if (rope != null) rope.Cut();
            rope = null;
        }

        private void Update()
        {
            if (joint != null && (Time.time > hangUntil || Owner.IsDead()))
                Detach();
        }
    }

    internal sealed class HookShot : Projectile
    {
        public GrapplingHookBehaviour Gun;
        public WeaponFramework.Rope Rope;

        protected override void OnHitPlayer(PlayerHit h)
        {
            // Reeled gets the rope through OnDone, so the rope lives until the pull ends and is
            // not cut with the claw.
            var reel = h.Victim.gameObject.AddComponent<Reeled>();
            reel.By = Owner;
            reel.Until = Time.time + 0.35f;
            var rp = Rope;
            reel.OnDone = () => { if (rp != null) rp.Cut(); };
            if (Rope != null) Rope.SetEnd(h.Point);
            // Cleared before Die so that no later expire path cuts the rope that Reeled now owns.
            Rope = null;
            Sounds.Play(Owner, Snd.HarpoonHit, 0.7f);
            if (Gun != null) Gun.Flying = null;
            Die();
        }

        protected override void OnHitWall(RaycastHit h)
        {
            if (Gun != null) Gun.Attach(h.point, Rope);
            else if (Rope != null) Rope.Cut();
            // Ownership has passed to Attach, which either keeps the rope or cuts it.
            Rope = null;
            Stick();
            // The short delay lets the stuck claw show for a moment before it is removed.
            UnityEngine.Object.Destroy(gameObject, 0.05f);
        }

        protected override void OnHitObject(Rigidbody rb, RaycastHit h)
        {
            // Props are pulled towards the shooter; with no owner the object is just pushed back
            // along the claw's path.
            rb.AddForce((Owner != null ? Owner.Center() - h.point : -Velocity).normalized * 30f,
                ForceMode.VelocityChange);
            Expire();
        }

        protected override void OnExpire() { Expire(); }

        private void Expire()
        {
            if (Rope != null) Rope.Cut();
            if (Gun != null) Gun.Flying = null;
            Die();
        }
    }

    internal static class GravityGun
    {
        public static readonly Color Field = new Color(1f, 0.6f, 0.15f);
        public const float Reach = 7f;
        public const float Cone = 40f;
        public const float LaunchSpeed = 42f;
        public const float Damage = 45f;

        public static WeaponDefinition Define()
        {
            var m = new WeaponModel { Grip = new Vector3(0f, -0.06f, -0.12f), Muzzle = new Vector3(0f, 0.06f, 0.75f) };
            m.Box(new Vector3(0f, -0.148f, -0.137f), new Vector3(0.08f, 0.225f, 0.1f), 12f, null);       // Grip
            m.Box(new Vector3(0f, 0.04f, 0.1f), new Vector3(0.12f, 0.2f, 0.55f));                        // Body
            m.Box(new Vector3(0f, 0.16f, 0.62f), new Vector3(0.06f, 0.06f, 0.3f), -25f);                 // Coil a
            m.Box(new Vector3(0f, -0.06f, 0.62f), new Vector3(0.06f, 0.06f, 0.3f), 25f);                 // Coil b
            m.Box(new Vector3(0f, 0.05f, 0.47f), new Vector3(0.06f, 0.05f, 0.26f));                      // Emitter
            m.Glow(new Vector3(0f, 0.06f, 0.2f), new Vector3(0.13f, 0.06f, 0.22f), Field, 2f);           // Core
            m.Box(new Vector3(0f, 0.04f, -0.26f), new Vector3(0.1f, 0.16f, 0.2f), 0f, null, true).Paint("gray"); // Battery

            return new WeaponDefinition("arsenal.gravitygun", "GRAVITY GUN", VanillaWeapon.Revolver)
            {
                Category = "control",
                Description = "Grab crates or weapons and launch them. Block drops.",
                Stats = { { "DAMAGE", "UP TO 45 (THROWN)" } },
                Rarity = 5,
                Ammo = 6,
                Cooldown = 0.35f,
                Model = m,
                Behaviour = typeof(GravityGunBehaviour),
            };
        }
    }

    internal sealed class GravityGunBehaviour : WeaponBehaviour
    {
        private Rigidbody held;
        private float sparkAt;
        private bool heldGravity;

        /// <summary>
        /// Grabbing a player is a second mode kept apart from held, the rigidbody mode.
        /// </summary>
        private Controller grabbed;
        private float grabLeft;
        private const float GrabTime = 1f;
        private const float MashCut = 0.15f;
        private const float FlingSpeed = 22f;

        /// <summary>
        /// CountsAttackAsShot is turned off, so ammo is only spent in Launch and Fling.
        /// </summary>
        private new void Awake() { CountsAttackAsShot = false; }

        public override bool OnAttack()
        {
            // Order matters: a held prop or player is thrown before any new target is searched
            // for.
            if (held != null) { Launch(); return true; }
            if (this.grabbed != null) { Fling(); return true; }
            var target = Find();
            // Props come before players; a player grab is tried only when no prop is in range.
            if (target == null && Grab()) return true;
            // When neither a prop nor a player is found, the shot becomes a short-range push.
            if (target == null)
            {
                // Push field — a blast that shoves anyone caught in the cone.
                foreach (var c in WeaponFramework.Players.Alive)
                {
                    if (c == Owner) continue;
                    var d = c.Center() - Muzzle;
                    if (d.magnitude < 3.5f && Vector3.Angle(Aim, d) < 40f)
                        Moves.Push(c, Aim * 7f);
                }
                Blast.Ring(Muzzle + Aim * 0.6f, 0.7f, GravityGun.Field, 0.18f);
                Sounds.Play(Owner, Snd.Pfft, 0.8f);
                return true;
            }
            held = target;
            // The prop's own gravity setting is saved so that Release puts back what was there.
            heldGravity = held.useGravity;
            held.useGravity = false;
            Sounds.Play(Owner, Snd.Hum, 0.8f);
            return true;
        }

        public override void OnAltPressed()
        {
            Release();
            LetGo();
        }

        public override void OnUnequip() { Release(); LetGo(); }

        /// <summary>Lock onto an enemy to drag about, mashing to break free.</summary>
        private bool Grab()
        {
            // Player grabbing works only in local matches; Grab always fails in network matches.
            if (MatchmakingHandler.IsNetworkMatch) return false;
            Controller best = null;
            float bestDist = GravityGun.Reach;
            foreach (var c in WeaponFramework.Players.Alive)
            {
                if (c == Owner) continue;
                var to = c.Center() - Muzzle;
                to.x = 0f;
                // bestDist shrinks as closer players are found, so the nearest valid player in the
                // cone wins.
                if (to.magnitude > bestDist || Vector3.Angle(Aim, to) > GravityGun.Cone) continue;
                if (!Moves.LineOfSight(Muzzle, c.Center())) continue;
                bestDist = to.magnitude;
                best = c;
            }
            if (best == null) return false;
            this.grabbed = best;
            this.grabLeft = GrabTime;
            Sounds.Play(Owner, Snd.Hum, 0.8f);
            return true;
        }

        private void Fling()
        {
            var who = this.grabbed;
            LetGo();
            if (who == null || who.IsDead()) return;
            Moves.Push(who, Aim * FlingSpeed);
            Fx.Flash(Muzzle, GravityGun.Field, 1.2f, 0.15f);
            Blast.Ring(Muzzle, 0.8f, GravityGun.Field, 0.15f);
            Sounds.Play(Owner, Snd.Launch);
            Moves.Push(Owner, -Aim * 4f);
            AmmoLeft -= 1;
            if (AmmoLeft <= 0) Drop();
        }

        private void LetGo()
        {
            this.grabbed = null;
        }

        /// <summary>Struggle to break the hold: smashing attack presses shave the count.</summary>
        private void Update()
        {
            // Any button press by the grabbed player counts, and each one removes 0.15 from the 1
            // second hold.
            if (this.grabbed == null) return;
            var dev = this.grabbed.PlayerActions != null ? this.grabbed.PlayerActions.Device : null;
            if (dev != null && dev.AnyButton.WasPressed)
                this.grabLeft -= MashCut;
        }

        private void HoldPlayer()
        {
            // The hold ends if the gun is dropped or the victim dies.
            if (!IsHeld || this.grabbed.IsDead()) { LetGo(); return; }
            this.grabLeft -= Time.fixedDeltaTime;
            if (this.grabLeft <= 0f) { LetGo(); return; }
            var target = Muzzle + Aim * 1.6f;
            var body = this.grabbed.Center();
            var want = (target - body) * 12f;
            want.x = 0f;
            // Body parts are steered while weapon rigidbodies are left alone, so the victim's gun
            // is not dragged along.
            foreach (var rb in this.grabbed.GetComponentsInChildren<Rigidbody>())
                if (!rb.isKinematic && rb.GetComponent<Weapon>() == null)
                    rb.velocity = Vector3.Lerp(rb.velocity, want, 0.5f);
            if (Time.time >= sparkAt)
            {
                sparkAt = Time.time + 0.08f;
                Fx.Line("WF Grav", Muzzle, body + UnityEngine.Random.insideUnitSphere * 0.5f,
                    GravityGun.Field, 0.05f, 0.12f, 2.4f, false);
            }
        }

        private Rigidbody Find()
        {
            Rigidbody best = null;
            float bestDist = GravityGun.Reach;
            // One body often has several colliders; the set makes each rigidbody count only once.
            var seen = new HashSet<Rigidbody>();
            foreach (var c in Physics.OverlapSphere(Muzzle, GravityGun.Reach, ~0, QueryTriggerInteraction.Ignore))
            {
                var rb = c.attachedRigidbody;
                if (rb == null || rb.isKinematic || !seen.Add(rb)) continue;
                // Player bodies are skipped here; Grab handles players.
                if (rb.transform.root.GetComponent<Controller>() != null) continue;
                // Only bodies up to 400 mass are picked up.
                if (rb.mass > 400f) continue;
                var to = rb.worldCenterOfMass - Muzzle;
                to.x = 0f;
                if (Vector3.Angle(Aim, to) > GravityGun.Cone) continue;
                if (!Moves.LineOfSight(Muzzle, rb.worldCenterOfMass)) continue;
                if (to.magnitude >= bestDist) continue;
                bestDist = to.magnitude;
                best = rb;
            }
            return best;
        }

        private void FixedUpdate()
        {
            if (this.grabbed != null) HoldPlayer();
            if (held == null) return;
            if (!IsHeld) { Release(); return; }
            var target = Muzzle + Aim * 1.4f;
            var at = held.worldCenterOfMass;
            // The gain of 14 gives the pull speed: a prop 1 unit from its target point is pulled
            // at 14 units per second before blending.
            var want = (target - at) * 14f;
            want.x = 0f;
            // Half-blending the velocity each physics step smooths the pull instead of snapping
            // the prop into place.
            held.velocity = Vector3.Lerp(held.velocity, want, 0.5f);
            held.angularVelocity *= 0.9f;
            if (Time.time >= sparkAt)
            {
                sparkAt = Time.time + 0.08f;
                Fx.Line("WF Grav", Muzzle, at + UnityEngine.Random.insideUnitSphere * 0.3f,
                    GravityGun.Field, 0.05f, 0.12f, 2.4f, false);
            }
        }

        private void Launch()
        {
            var rb = held;
            // Release puts gravity back before the throw, so the thrown prop falls normally.
            Release();
            if (rb == null) return;
            rb.velocity = Aim * GravityGun.LaunchSpeed;
            // An existing Flung is reused: its window is reset to 2 seconds and its hit players are
            // forgotten.
            var f = rb.GetComponent<Flung>() ?? rb.gameObject.AddComponent<Flung>();
            f.hit.Clear();
            f.By = Owner;
            f.Until = Time.time + 2f;
            Fx.Flash(Muzzle, GravityGun.Field, 1.2f, 0.15f);
            Blast.Ring(Muzzle, 0.8f, GravityGun.Field, 0.15f);
            Sounds.Play(Owner, Snd.Launch);
            Moves.Push(Owner, -Aim * 4f);
            Fx.Shake(Aim * 0.5f);
            AmmoLeft -= 1;
            if (AmmoLeft <= 0) Drop();
        }

        private void Release()
        {
            if (held != null) held.useGravity = heldGravity;
            held = null;
        }
    }

    internal sealed class Flung : MonoBehaviour
    {
        public Controller By;
        public float Until;
        /// <summary>
        /// Each player is hurt at most once per throw.
        /// </summary>
        internal readonly HashSet<Controller> hit = new HashSet<Controller>();

        private void OnCollisionEnter(Collision c)
        {
            // Only impacts above 12 relative speed do damage, and only inside the window.
            if (Time.time > Until || c.relativeVelocity.magnitude < 12f || c.rigidbody == null) return;
            var part = c.rigidbody.GetComponent<BodyPart>();
            var victim = c.rigidbody.transform.root.GetComponent<Controller>();
            if (part == null || victim == null || victim == By || hit.Contains(victim) || victim.IsDead()) return;
            hit.Add(victim);
            var h = new PlayerHit
            {
                Victim = victim,
                Part = part,
                Point = c.contacts.Length > 0 ? c.contacts[0].point : c.rigidbody.position
            };
            var dir = -c.relativeVelocity;
            // Damage runs from half to full with speed: at 21 against the launch speed of 42, f is
            // 0.5, giving 45 × 0.75 = 33.75.
            var f = Mathf.Clamp01(c.relativeVelocity.magnitude / GravityGun.LaunchSpeed);
            Hits.Damage(By, h, GravityGun.Damage * (0.5f + 0.5f * f), dir,
                10f * f, penetrate: true);
            Sounds.Play(By, Snd.Punch);
            Fx.Flash(h.Point, Color.white, 1f, 0.12f);
        }

        private void Update()
        {
            if (Time.time > Until) Destroy(this);
        }
    }
}
