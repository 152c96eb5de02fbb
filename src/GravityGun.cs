/*
 * Builds a gravity-gun weapon definition and the behaviour that runs it. Each attack does the
 * first thing that applies: launch a held rigidbody, fling a grabbed player, pick up the nearest
 * non-player body in front of the muzzle, grab the nearest enemy, or push nearby players away.
 * Held bodies and grabbed players are steered every physics step toward a point ahead of the
 * muzzle, with aim checks made after zeroing x. A launched body carries a Flung component that
 * damages each player it hits hard enough, once per throw, for two seconds.
 */
using System.Collections.Generic;
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    internal static class GravityGun
    {
        public static readonly Color Field = new Color(1f, 0.6f, 0.15f);
        /// <summary>
        /// Maximum pick-up and grab distance, measured in the y-z plane; Find and Grab also start
        /// their best distance here, so nothing farther is ever chosen.
        /// </summary>
        public const float Reach = 7f;
        /// <summary>
        /// Half-angle in degrees between the aim and a candidate's direction; Find and Grab skip
        /// anything wider.
        /// </summary>
        public const float Cone = 40f;
        /// <summary>
        /// Used as the launch velocity and as the divisor in Flung that turns impact speed into a 0
        /// to 1 damage factor.
        /// </summary>
        public const float LaunchSpeed = 42f;
        /// <summary>
        /// Flung multiplies this by 0.5 plus half the impact factor, so only a hit at LaunchSpeed
        /// or faster deals the full 45 shown in the stat text.
        /// </summary>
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
        /// <summary>
        /// Next time a tether line may be drawn; both hold loops share it, so lines appear at most
        /// every 0.08 seconds.
        /// </summary>
        private float sparkAt;
        /// <summary>
        /// The held body's own useGravity value from when it was picked up, written back by
        /// Release.
        /// </summary>
        private bool heldGravity;

        private Controller grabbed;
        /// <summary>
        /// Seconds of hold left, drained by physics time in HoldPlayer and by mash presses in
        /// Update.
        /// </summary>
        private float grabLeft;
        private const float GrabTime = 1f;
        /// <summary>
        /// Example: with no presses the hold lasts one second; four presses in the first 0.4
        /// seconds end it then, since 1 - 0.4 - 4 × 0.15 = 0.
        /// </summary>
        private const float MashCut = 0.15f;
        private const float FlingSpeed = 22f;

        private void Awake() { CountsAttackAsShot = false; }

        /// <summary>
        /// Releasing comes before acquiring, so this method never leaves both held and grabbed set.
        /// </summary>
        public override bool OnAttack()
        {
            if (held != null) { Launch(); return true; }
            if (grabbed != null) { Fling(); return true; }
            var target = Find();
            // Grab is tried only when Find returned nothing, so objects take priority over
            // players.
            if (target == null && Grab()) return true;
            if (target == null)
            {
                // Push field — a blast that shoves anyone caught in the cone.
                foreach (var c in Players.Alive)
                {
                    // The push uses its own 3.5 range and 40-degree angle on the full 3D offset,
                    // unlike Find and Grab, which drop x.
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
            // The flag is saved before gravity is switched off so Release can restore it exactly.
            heldGravity = held.useGravity;
            held.useGravity = false;
            Sounds.Play(Owner, Snd.Hum, 0.8f);
            return true;
        }

        /// <summary>
        /// Alt fire drops both holds without launching, so no ammo is spent.
        /// </summary>
        public override void OnAltPressed()
        {
            Release();
            LetGo();
        }

        public override void OnUnequip() { Release(); LetGo(); }

        /// <summary>Lock onto an enemy to drag about, mashing to break free.</summary>
        private bool Grab()
        {
            // Player grabbing is off in network matches, so OnAttack falls through to the push
            // field.
            if (MatchmakingHandler.IsNetworkMatch) return false;
            Controller best = null;
            float bestDist = GravityGun.Reach;
            foreach (var c in Players.Alive)
            {
                if (c == Owner) continue;
                var to = c.Center() - Muzzle;
                to.x = 0f;
                if (to.magnitude > bestDist || Vector3.Angle(Aim, to) > GravityGun.Cone) continue;
                if (!Moves.LineOfSight(Muzzle, c.Center())) continue;
                // Each accepted player shrinks bestDist, leaving the nearest visible player in the
                // cone.
                bestDist = to.magnitude;
                best = c;
            }
            if (best == null) return false;
            grabbed = best;
            grabLeft = GrabTime;
            Sounds.Play(Owner, Snd.Hum, 0.8f);
            return true;
        }

        private void Fling()
        {
            // The target is copied before LetGo clears the field; a victim who died meanwhile is
            // just released at no ammo cost.
            var who = grabbed;
            LetGo();
            if (who == null || who.IsDead()) return;
            Moves.Push(who, Aim * FlingSpeed);
            Fx.Flash(Muzzle, GravityGun.Field, 1.2f, 0.15f);
            Blast.Ring(Muzzle, 0.8f, GravityGun.Field, 0.15f);
            Sounds.Play(Owner, Snd.Launch);
            Moves.Push(Owner, -Aim * 4f);
            // Ammo is spent in this class only by a fling or a launch; at zero the weapon is
            // dropped.
            AmmoLeft -= 1;
            if (AmmoLeft <= 0) Drop();
        }

        private void LetGo()
        {
            grabbed = null;
        }

        /// <summary>Struggle to break the hold: smashing attack presses shave the count.</summary>
        private void Update()
        {
            if (grabbed == null) return;
            // A grabbed player with no PlayerActions or device cannot mash and must wait out the
            // timer.
            var dev = grabbed.PlayerActions != null ? grabbed.PlayerActions.Device : null;
            if (dev != null && dev.AnyButton.WasPressed)
                grabLeft -= MashCut;
        }

        private void HoldPlayer()
        {
            // Called from FixedUpdate only while grabbed is set.
            if (!IsHeld || grabbed.IsDead()) { LetGo(); return; }
            grabLeft -= Time.fixedDeltaTime;
            if (grabLeft <= 0f) { LetGo(); return; }
            var target = Muzzle + Aim * 1.6f;
            var body = grabbed.Center();
            // The pull grows with the gap: a body 0.5 units from the target wants 6 units per
            // second, and each step blends halfway toward that.
            var want = (target - body) * 12f;
            want.x = 0f;
            foreach (var rb in grabbed.GetComponentsInChildren<Rigidbody>())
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
            // A body with several colliders turns up once per collider in the overlap; the set
            // makes sure each body is tested once.
            var seen = new HashSet<Rigidbody>();
            foreach (var c in Physics.OverlapSphere(Muzzle, GravityGun.Reach, ~0, QueryTriggerInteraction.Ignore))
            {
                var rb = c.attachedRigidbody;
                if (rb == null || rb.isKinematic || !seen.Add(rb)) continue;
                // Bodies under a player root are left to Grab.
                if (rb.transform.root.GetComponent<Controller>() != null) continue;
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
            if (grabbed != null) HoldPlayer();
            if (held == null) return;
            if (!IsHeld) { Release(); return; }
            var target = Muzzle + Aim * 1.4f;
            var at = held.worldCenterOfMass;
            // Example: a body 1 unit below the target wants 14 units per second upward, with zero
            // x velocity to keep it in the plane.
            var want = (target - at) * 14f;
            want.x = 0f;
            held.velocity = Vector3.Lerp(held.velocity, want, 0.5f);
            // Spin decays by 10% each physics step.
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
            // Release runs first so gravity is back on before the throw; the local copy keeps the
            // reference.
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
            // Impacts slower than 12, after the window ends, or against objects without a
            // rigidbody do nothing.
            if (Time.time > Until || c.relativeVelocity.magnitude < 12f || c.rigidbody == null) return;
            var part = c.rigidbody.GetComponent<BodyPart>();
            var victim = c.rigidbody.transform.root.GetComponent<Controller>();
            // The struck rigidbody needs a BodyPart and a player root; the thrower, players
            // already hit and dead players are skipped.
            if (part == null || victim == null || victim == By || hit.Contains(victim) || victim.IsDead()) return;
            hit.Add(victim);
            var h = new PlayerHit
            {
                Victim = victim,
                Part = part,
                Point = c.contacts.Length > 0 ? c.contacts[0].point : c.rigidbody.position
            };
            var dir = -c.relativeVelocity;
            // Example: an impact at 21 gives f = 0.5, so damage is 45 × 0.75 = 33.75 with force 5;
            // at the 12 minimum, f ≈ 0.29 and damage ≈ 29.
            var f = Mathf.Clamp01(c.relativeVelocity.magnitude / GravityGun.LaunchSpeed);
            Hits.Damage(By, h, GravityGun.Damage * (0.5f + 0.5f * f), dir,
                10f * f, penetrate: true);
            Sounds.Play(By, Snd.Punch);
            Fx.Flash(h.Point, Color.white, 1f, 0.12f);
        }

        private void Update()
        {
            // The component removes itself once the two-second window has passed.
            if (Time.time > Until) Destroy(this);
        }
    }
}
