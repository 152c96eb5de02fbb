/*
 * Builds the lock-on pistol's model and definition. LockPistolBehaviour re-evaluates its lock
 * target ten times a second and keeps the current target while it stays valid; otherwise it takes
 * the nearest valid opponent. It shows an animated reticle on the target. Each shot copies the
 * current target into a LockShot, which then steers its velocity toward that player on the play
 * plane every tick while the target lives.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // Pistol that locks onto the nearest enemy in a forward cone (<=25 m);
    // its shots curve toward that target.
    internal static class LockPistol
    {
        public static readonly Color Teal = new Color(0.1f, 1f, 0.88f);
        public const float Speed = 46f;
        public const float Damage = 17f;
        public const float Range = 25f;
        /// <summary>
        /// Vector3.Angle is 0 to 180 degrees, so 55 here gives a 110-degree lock cone.
        /// </summary>
        public const float LockAngle = 55f; // forward cone half-angle
        public const float TurnRate = 520f; // deg/s the shot may change heading

        /// <summary>
        /// Requires both the localized name and the first shot sound to resolve; Define itself
        /// falls back only for names.
        /// </summary>
        public static bool Available
        {
            get { return Private.Name("lockpistol", null) != null && Private.Sound("lockpistol_shot", null) != null; }
        }

        public static WeaponDefinition Define()
        {
            WeaponModel m = new WeaponModel();
            m.Grip = new Vector3(0f, -0.05f, -0.06f);
            m.Muzzle = new Vector3(0f, 0.05f, 0.42f);
            Color dark = new Color(0.07f, 0.07f, 0.08f);
            Color metal = new Color(0.16f, 0.16f, 0.18f);
            m.Box(new Vector3(0f, -0.115f, -0.07f), new Vector3(0.07f, 0.24f, 0.09f), 14f, dark, true);
            m.Box(new Vector3(0f, 0.04f, 0.12f), new Vector3(0.08f, 0.11f, 0.44f), 0f, dark, true);
            m.Box(new Vector3(0f, -0.03f, 0.2f), new Vector3(0.075f, 0.05f, 0.27f), 0f, metal, true);
            m.Cylinder(new Vector3(0f, 0.05f, 0.37f), 0.05f, 0.07f, 0f, metal, true);
            // Teal glows: top plate, under-slide, front dot.
            m.Glow(new Vector3(0f, 0.097f, 0.14f), new Vector3(0.082f, 0.01f, 0.30f), Teal, 1.4f, 0f);
            m.Glow(new Vector3(0f, 0.02f, 0.14f), new Vector3(0.084f, 0.01f, 0.26f), Teal, 1.3f, 0f);
            m.Glow(new Vector3(0f, -0.03f, 0.30f), new Vector3(0.08f, 0.02f, 0.03f), Teal, 2f, 0f);

            WeaponDefinition d = new WeaponDefinition("arsenal.lockpistol",
                Private.Name("lockpistol", "LOCK-ON PISTOL"), VanillaWeapon.Pistol);
            d.Category = "pistols";
            d.Description = Private.Name("lockpistol.desc", "Locks on to the nearest enemy in front; shots curve to them.");
            d.Stats.Add("DAMAGE", "17, HOMING");
            d.Stats.Add("FIRE RATE", "FAST");
            d.Rarity = 3;
            d.Ammo = 24;
            d.Cooldown = 0.13f;
            d.Model = m;
            d.Behaviour = typeof(LockPistolBehaviour);
            d.ShootSounds = PrivateKit.Clips("lockpistol_shot", "lockpistol_shot_2", "lockpistol_shot_3");
            return d;
        }
    }

    // Validate/retarget: 10/s. The reticle shrinks onto a new target over the
    // 0.2 s lock delay, then pulses while locked.
    internal sealed class LockPistolBehaviour : WeaponBehaviour
    {
        /// <summary>
        /// The target is refreshed only in Update, so a shot fired between refreshes uses the most
        /// recent pick, which may be null.
        /// </summary>
        private Controller target;
        /// <summary>
        /// Time.time of the next target re-evaluation, spaced 0.1 s apart.
        /// </summary>
        private float pickAt;
        /// <summary>
        /// Time.time when target last changed; it drives the reticle's shrink and pulse.
        /// </summary>
        private float lockedAt;
        /// <summary>
        /// Built lazily on first show and destroyed with the behaviour.
        /// </summary>
        private GameObject reticle;

        public override bool OnAttack()
        {
            // Adds up to 3 degrees of random spread about the x axis, which keeps the shot on the
            // play plane.
            Vector3 aim = Quaternion.AngleAxis(Random.Range(-3f, 3f), Vector3.right) * Aim;
            WeaponModel pellet = new WeaponModel().Box(Vector3.zero, new Vector3(0.03f, 0.03f, 0.13f), 0f, LockPistol.Teal, false);
            LockShot shot = Projectile.Fire<LockShot>(Owner, Muzzle, aim * LockPistol.Speed,
                pellet, new Color(0.1f, 1f, 0.88f, 0.85f), 0.08f, 0.18f);
            shot.Damage = LockPistol.Damage;
            shot.Push = 2f;
            shot.Radius = 0.08f;
            shot.Life = 1.2f;
            // The shot keeps this reference for its whole life, so later retargeting does not
            // redirect shots already fired; a null target means straight flight.
            shot.Target = target;
            Fx.Flash(Muzzle, LockPistol.Teal, 0.45f, 0.08f);
            PlayShootSound();
            return true;
        }

        private bool Valid(Controller c, Vector3 from, Vector3 aim)
        {
            // Rejects a null controller, the owner and dead players, so Valid can be called
            // directly on a possibly empty current target.
            if (c == null || c == Owner || Players.IsDead(c)) return false;
            Vector3 to = Players.Center(c) - from; to.x = 0f;
            // Distance and angle use the x-flattened vector, while line of sight uses the true
            // centres.
            return to.magnitude <= LockPistol.Range && Vector3.Angle(aim, to) <= LockPistol.LockAngle
                   && Moves.LineOfSight(from, Players.Center(c));
        }

        private void Update()
        {
            // Dropping the target when the weapon is unheld or the owner is dead means the next
            // pick starts fresh.
            if (!IsHeld || Owner == null || Players.IsDead(Owner)) { target = null; Show(false); return; }

            if (Time.time >= pickAt)
            {
                pickAt = Time.time + 0.1f;
                Vector3 from = Muzzle, aim = Aim;
                // The lock is sticky: a still-valid target is kept even if someone else has come
                // closer.
                Controller pick = Valid(target, from, aim) ? target : null;
                if (pick == null)
                {
                    // Candidates are ranked by unflattened distance; with no valid candidate, pick
                    // stays null and the lock is released.
                    float best = float.MaxValue;
                    foreach (Controller c in Players.Alive)
                    {
                        if (!Valid(c, from, aim)) continue;
                        float d = (Players.Center(c) - from).magnitude;
                        if (d < best) { best = d; pick = c; }
                    }
                }
                // The lock sound and lockedAt reset only on an actual change, including a change
                // to a new player.
                if (pick != target)
                {
                    target = pick;
                    lockedAt = Time.time;
                    if (target != null) Sounds.Play(Owner, Private.Sound("lockpistol_lock", Snd.Beep), 0.3f);
                }
            }
            if (target == null) { Show(false); return; }
            Show(true);

            // delay falls from 1 to 0 over the 0.2 s after a lock.
            float delay = 1f - Mathf.Clamp01((Time.time - lockedAt) / 0.2f);
            reticle.transform.position = Fx.Front(Players.Center(target));
            reticle.transform.rotation = Quaternion.AngleAxis(Time.time * 90f, Vector3.right);
            // Example: 0.1 s after locking, delay is 0.5, eased is 0.75 and the scale is 2.2 - 1.2
            // * 0.75 = 1.3; at 0.2 s it reaches 1.
            float eased = 1f - delay * delay;
            // The pulse only starts once the shrink is finished, wobbling the size by ±7% at 9
            // rad/s.
            float pulse = delay <= 0f ? 1f + 0.07f * Mathf.Sin((Time.time - lockedAt) * 9f) : 1f;
            reticle.transform.localScale = Vector3.one * Mathf.Lerp(2.2f, 1f, eased) * pulse;
        }

        private void Show(bool on)
        {
            if (!on)
            {
                if (reticle != null && reticle.activeSelf) reticle.SetActive(false);
                return;
            }
            // The reticle is created the first time it is shown, not when the behaviour is
            // created.
            if (reticle == null) reticle = BuildReticle();
            if (!reticle.activeSelf) reticle.SetActive(true);
        }

        private static GameObject BuildReticle()
        {
            GameObject go = new GameObject("Arsenal Lock Reticle");
            Material mat = Fx.Glow(2.2f);
            for (int i = 0; i < 4; i++)
            {
                // Bit 0 picks the sign of z and bit 1 the sign of y, so i = 0..3 gives the four
                // corners (+,+), (-,+), (+,-), (-,-) in the x = 0 plane.
                float z = (i & 1) == 0 ? 0.62f : -0.62f, y = (i & 2) == 0 ? 0.62f : -0.62f;
                GameObject co = new GameObject("Corner");
                co.transform.SetParent(go.transform, false);
                LineRenderer lr = co.AddComponent<LineRenderer>();
                lr.useWorldSpace = false;
                lr.sharedMaterial = mat;
                lr.positionCount = 3;
                // Each corner is an L: a point 0.24 inward along y, then the corner, then a point
                // 0.24 inward along z, in local space so the parent's scale and rotation carry it.
                lr.SetPosition(0, new Vector3(0f, y - Mathf.Sign(y) * 0.24f, z));
                lr.SetPosition(1, new Vector3(0f, y, z));
                lr.SetPosition(2, new Vector3(0f, y, z - Mathf.Sign(z) * 0.24f));
                lr.startWidth = lr.endWidth = 0.06f;
                lr.startColor = lr.endColor = LockPistol.Teal;
            }
            return go;
        }

        /// <summary>
        /// Hides the reticle but keeps it for reuse; only OnDestroy frees it.
        /// </summary>
        private void OnDisable()
        {
            target = null;
            if (reticle != null) reticle.SetActive(false);
        }

        private void OnDestroy()
        {
            if (reticle != null) Object.Destroy(reticle);
        }
    }

    // Curves toward its target at up to 520 deg/s while alive.
    internal sealed class LockShot : Projectile
    {
        public Controller Target;

        protected override void Tick(float dt)
        {
            // With no live target the shot keeps its current velocity.
            if (Target == null || Players.IsDead(Target)) return;
            Vector3 to = Players.Center(Target) - transform.position;
            to.x = 0f;
            // Within 0.1 m of the target centre the direction becomes unstable, so steering stops
            // there.
            if (to.sqrMagnitude < 0.01f) return;
            // 520 * π / 180 = 9.0757 rad/s, because RotateTowards takes its turn limit in radians.
            float turn = 9.075712f * dt; // 520 deg/s
            // The goal vector has the same length as Velocity and the magnitude step is 0, so only
            // the heading changes and speed is kept.
            Velocity = Vector3.RotateTowards(Velocity, to.normalized * Velocity.magnitude, turn, 0f);
            Velocity.x = 0f;
        }
    }
}
