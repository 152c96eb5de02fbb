/*
 * Defines a sticky bomb launcher: its weapon definition and model, a behaviour that fires arcing
 * bombs and tracks them, and the bomb projectile itself. The behaviour keeps every live bomb in
 * Out so the alt button can detonate them all, and a blocked bomb takes itself out of that list.
 * Each bomb sticks to the first player, wall or rigidbody it hits, follows it every LateUpdate,
 * beeps while stuck, and explodes when its fuse or life runs out, its anchor disappears or it is
 * set off. After the last shot the launcher stops firing and drops itself once all its bombs are
 * gone.
 */
using System.Collections.Generic;
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    /// <summary>
    /// A lettuce in a silver foil wrapper, twisted at the top.
    /// Up to four of them out at once; block and they all go off.
    /// </summary>
    internal static class StickyBomb
    {
        /// <summary>
        /// Launch speed, multiplied onto the tilted aim direction in OnAttack.
        /// </summary>
        public const float Speed = 21f;
        /// <summary>
        /// Seconds each bomb counts down in Update before it explodes on its own.
        /// </summary>
        public const float Fuse = 6f;

        /// <summary>
        /// Builds the model of a single bomb; it is called once per shot, so each bomb gets a fresh
        /// model.
        /// </summary>
        public static WeaponModel Bomb()
        {
            return new WeaponModel()
                .Ball(Vector3.zero, 0.26f)                                  // the wrapped part
                .Box(new Vector3(0f, 0.13f, 0f), new Vector3(0.06f, 0.07f, 0.07f))   // the twist
                .Paint("gray")
                .Glow(new Vector3(-0.02f, 0f, 0f), new Vector3(0.24f, 0.06f, 0.29f),
                    new Color(0.45f, 1f, 0.3f), 1.6f);                      // the lettuce showing
        }

        public static WeaponDefinition Define()
        {
            WeaponModel m = new WeaponModel { Grip = new Vector3(0f, -0.05f, -0.1f), Muzzle = new Vector3(0f, 0.07f, 0.52f) };
            m.Box(new Vector3(0f, -0.143f, -0.099f), new Vector3(0.07f, 0.214f, 0.09f), 12f);   // grip
            m.Box(new Vector3(0f, 0.02f, 0.05f), new Vector3(0.09f, 0.16f, 0.5f));              // barrel
            m.Cylinder(new Vector3(0f, 0.07f, 0.36f), 0.15f, 0.34f);                            // the pot
            m.Glow(new Vector3(0f, 0.11f, -0.12f), new Vector3(0.1f, 0.04f, 0.08f), new Color(1f, 0.2f, 0.15f), 2.5f);
            m.Box(new Vector3(0f, -0.02f, -0.265f), new Vector3(0.07f, 0.1f, 0.15f));           // rear weight

            WeaponDefinition def = new WeaponDefinition("arsenal.stickybomb", "STICKY BOMB", VanillaWeapon.TimeBomb)
            {
                Category = "explosives",
                Description = "Sticks to anything. Block to detonate.",
            };
            def.Stats.Add("DAMAGE", "UP TO 50");
            def.Rarity = 6;
            // Four bombs per pickup; the behaviour decrements AmmoLeft itself in OnAttack.
            def.Ammo = 4;
            def.Cooldown = 0.35f;
            def.Model = m;
            def.Behaviour = typeof(StickyBombBehaviour);
            return def;
        }
    }

    internal sealed class StickyBombBehaviour : WeaponBehaviour
    {
        /// <summary>
        /// Bombs from this launcher that have not gone off or been blocked; null and dead entries
        /// are pruned every Update.
        /// </summary>
        internal readonly List<StickyShot> Out = new List<StickyShot>();
        /// <summary>
        /// Set after the last shot; it stops further firing until the launcher drops.
        /// </summary>
        private bool empty;

        /// <summary>
        /// CountsAttackAsShot is turned off, and OnAttack manages AmmoLeft on its own.
        /// </summary>
        private void Awake() { CountsAttackAsShot = false; }

        public override void OnEquip()
        {
            empty = false;
            Out.Clear();
        }

        public override bool OnAttack()
        {
            // With no ammo left the attack still reports success but fires nothing.
            if (empty) return true;

            // Aim is tilted slightly upward so the gravity-affected bomb lobs.
            Vector3 dir = (Aim + Vector3.up * 0.12f).normalized;
            StickyShot bomb = Projectile.Fire<StickyShot>(Owner, Muzzle, dir * StickyBomb.Speed, StickyBomb.Bomb(), null, 0.12f, 0.15f);
            bomb.Gravity = 1f;              // it carries a lettuce; it arcs
            bomb.Radius = 0.15f;
            bomb.Damage = 4f;
            bomb.Push = 2f;
            bomb.Life = 6f;
            bomb.FaceVelocity = false;
            // The back-reference lets the bomb remove itself from Out when blocked.
            bomb.Launcher = this;
            Out.Add(bomb);

            Sounds.Play(Owner, Snd.StickyFire, 1f);
            Fx.Shake(dir * 0.15f);

            AmmoLeft--;
            if (AmmoLeft <= 0) empty = true;     // the launcher switches off once it shoots its last bomb
            return true;
        }

        public override void OnAltPressed() { DetonateAll(); }

        internal void DetonateAll()
        {
            // A snapshot is iterated, and the null check skips bombs already destroyed.
            foreach (StickyShot s in Out.ToArray()) if (s != null) s.Detonate();
            Out.Clear();
        }

        private void Update()
        {
            Out.RemoveAll(s => s == null || s.Dead);
            // Once empty and the last bomb is gone, a held launcher clears the flag, zeroes ammo
            // and drops; while bombs remain it stays in hand so they can still be set off.
            if (empty && Out.Count == 0 && IsHeld) { empty = false; AmmoLeft = 0; Drop(); }
        }
    }

    internal sealed class StickyShot : Projectile
    {
        /// <summary>
        /// Launcher that fired this bomb; cleared on block so DetonateAll no longer reaches it.
        /// </summary>
        public StickyBombBehaviour Launcher;

        /// <summary>
        /// Set on the first hit; later hits are ignored and normal flight stops.
        /// </summary>
        private bool stuck;
        /// <summary>
        /// Remaining seconds, counting down from StickyBomb.Fuse whether or not the bomb has stuck.
        /// </summary>
        private float fuse = StickyBomb.Fuse;
        private float beepAt;
        private Transform anchor;
        /// <summary>
        /// The stick point in the anchor's local space, so the bomb follows the anchor as it moves
        /// and turns.
        /// </summary>
        private Vector3 local;

        protected override void OnHitPlayer(PlayerHit h)
        {
            // A direct hit deals the small impact damage, never lethally, before the bomb attaches
            // to the body part it hit.
            Hits.Damage(Owner, h, Damage, Velocity, Push, lethal: false);
            StickTo(h.Part.transform, h.Point);
        }

        protected override void OnHitWall(RaycastHit h)
        {
            // Offset 0.1 along the surface normal so the bomb sits just outside the wall.
            StickTo(h.collider.transform, h.point + h.normal * 0.1f);
        }

        protected override void OnHitObject(Rigidbody rb, RaycastHit h)
        {
            StickTo(rb.transform, h.point);
        }

        protected override void OnBlocked(Controller by)
        {
            base.OnBlocked(by);
            // A blocked bomb is no longer the launcher's to set off.
            if (Launcher != null) Launcher.Out.Remove(this);
            Launcher = null;
        }

        private void StickTo(Transform t, Vector3 at)
        {
            if (stuck) return;
            stuck = true;
            // Flattened to x = 0 to stay on the play plane.
            at.x = 0f;
            transform.position = at;
            anchor = t;
            local = t.InverseTransformPoint(at);
            Velocity = Vector3.zero;
            Sounds.Play(Owner, Snd.Squelch, 0.9f);
            // First beep 0.3 s after sticking, then one every 0.6 s.
            beepAt = Time.time + 0.3f;
        }

        protected override void FixedUpdate()
        {
            // Once stuck, the base flight update is skipped so the bomb no longer moves by itself.
            if (!stuck) base.FixedUpdate();
        }

        // LateUpdate, not FixedUpdate: it has to ride whatever it is stuck to,
        // after that has moved this frame.
        private void LateUpdate()
        {
            if (!stuck || Dead) return;
            // If the object it stuck to is destroyed or deactivated, the bomb goes off at once.
            if (anchor == null || !anchor.gameObject.activeInHierarchy) { Detonate(); return; }
            Vector3 p = anchor.TransformPoint(local);
            p.x = 0f;
            transform.position = p;
        }

        private void Update()
        {
            if (Dead) return;
            if (stuck && Time.time >= beepAt)
            {
                beepAt = Time.time + 0.6f;
                Sounds.Play(Owner, Snd.Beep, 0.5f);
                Fx.Flash(transform.position,
                    Owner != null ? Players.ColorOf(Owner) : Color.red, 0.5f, 0.15f);
            }

            fuse -= Time.deltaTime;
            // The fuse runs from the moment of firing, so a bomb that sticks late has less time
            // left.
            if (fuse <= 0f) Detonate();
        }

        protected override void OnExpire() { Detonate(); }

        public void Detonate()
        {
            // The Dead guard makes sure the several triggers cause only one blast.
            if (Dead) return;
            Vector3 at = transform.position;
            // The position is read before Die, and a blast of radius 0.9 is spawned there.
            Die();
            Blast.Game(at, Owner, radius: 0.9f, damage: 5f, push: 0.45f);
        }
    }
}
