/*
 * Fires a HookShot that trails a rope from the muzzle and turns its hits into motion. A player it
 * hits gets a Reeled component that drags them toward the owner, a loose body is flung toward the
 * owner, and a wall hit calls back into Attach. The gun and the shot share the Flying reference
 * and hand the Rope from one to the other; whichever holds the rope field cuts it. Holding decides
 * at wall contact between a short tug and a spring-joint hang, which lasts until release, four
 * seconds pass or the owner dies.
 */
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
        internal HookShot Flying;
        private SpringJoint joint;
        private Rope rope;
        private Vector3 anchor;
        private float hangUntil;
        internal bool Holding;

        public override bool OnAttack()
        {
            // A new shot first drops any current hang and kills a hook still in the air, so one
            // gun keeps at most one hook and one joint.
            Detach();
            if (Flying != null)
            {
                if (Flying.Rope != null) Flying.Rope.Cut();
                Flying.Die();
            }
            Holding = true;
            var hook = Projectile.Fire<HookShot>(Owner, Muzzle, Aim * GrapplingHook.Speed,
                GrapplingHook.Claw(), null, 0.12f, 0.15f);
            // Life limits the hook's reach: it flies for about 0.35 seconds at Speed before
            // OnExpire cuts the rope.
            hook.Life = 0.34666666f;
            hook.Radius = 0.12f;
            hook.Damage = 0f;
            hook.Push = 0f;
            hook.Gravity = 0.1f;
            hook.Gun = this;
            hook.Rope = Rope.Between(MuzzleTransform, hook.transform, Vector3.zero,
                new Color(0.12f, 0.12f, 0.12f), 0.04f);
            Flying = hook;
            Sounds.Play(Owner, Snd.GrappleFire, 1f);
            return true;
        }

        public override void OnAttackHeld(float seconds)
        {
            // Each held frame shortens the joint's limit by ReelSpeed times the frame time, never
            // below 0.8 units, which pulls the owner up toward the anchor.
            if (joint != null)
                joint.maxDistance = Mathf.Max(0.8f, joint.maxDistance - GrapplingHook.ReelSpeed * Time.deltaTime);
        }

        public override void OnAttackReleased(float heldFor)
        {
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

        internal void Attach(Vector3 at, Rope r)
        {
            Flying = null;
            var torso = Torso;
            // A hook that lands after the gun was dropped, or after the owner lost their torso,
            // cuts its rope and attaches nothing.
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
                // x is zeroed because play happens in the y-z plane; the push goes toward the hit
                // point plus a fixed lift, and the rope is cut 0.12 seconds later.
                pull.x = 0f;
                Moves.Push(Owner, pull.normalized * GrapplingHook.Tug + Vector3.up * 3f);
                Invoke(nameof(Detach), 0.12f);
                return;
            }
            joint = torso.gameObject.AddComponent<SpringJoint>();
            joint.autoConfigureConnectedAnchor = false;
            // With no connected body, connectedAnchor is a world point, so the owner hangs from
            // the wall spot itself.
            joint.connectedBody = null;
            joint.anchor = Vector3.zero;
            joint.connectedAnchor = at;
            joint.spring = 2500f;
            joint.damper = 40f;
            joint.minDistance = 0f;
            // The limit starts at 92% of the current distance so the spring takes up slack at
            // once: from 5 units away the limit is 4.6.
            joint.maxDistance = Vector3.Distance(torso.position, at) * 0.92f;
            joint.enableCollision = true;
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
        public Rope Rope;

        protected override void OnHitPlayer(PlayerHit h)
        {
            var reel = h.Victim.gameObject.AddComponent<Reeled>();
            reel.By = Owner;
            reel.Until = Time.time + 0.35f;
            var rp = Rope;
            // The rope is kept in a local because the field is cleared below; the Reeled component
            // cuts it once its 0.35 seconds are over.
            reel.OnDone = () => { if (rp != null) rp.Cut(); };
            if (Rope != null) Rope.SetEnd(h.Point);
            Rope = null;
            Sounds.Play(Owner, Snd.HarpoonHit, 0.7f);
            if (Gun != null) Gun.Flying = null;
            Die();
        }

        protected override void OnHitWall(RaycastHit h)
        {
            if (Gun != null) Gun.Attach(h.point, Rope);
            else if (Rope != null) Rope.Cut();
            // Clearing the field hands the rope to the gun, so this shot's Expire can no longer
            // cut a rope the owner may now hang from.
            Rope = null;
            Stick();
            UnityEngine.Object.Destroy(gameObject, 0.05f);
        }

        protected override void OnHitObject(Rigidbody rb, RaycastHit h)
        {
            // Loose bodies are thrown toward the owner's centre at 30 units per second, or back
            // along the flight path if there is no owner.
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
}
