/*
 * Runs a flail whose spiked ball is a separate physics body, held to the weapon by a spring joint
 * and drawn with a hand-sagged line for its chain. Equipping hides the resting ball model, builds
 * the loose ball on first use and drops it below the muzzle, while unequipping reverses that.
 * After each attack the ball gets a velocity kick along the aim. The FlailBall component on the
 * ball reports fast hits back to Struck, which turns impact speed into damage, sound and effects.
 * OnDestroy also destroys the ball's object.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    internal sealed class FlailBehaviour : WeaponBehaviour
    {
        /// <summary>
        /// Created by Make on the first equip and null until then, which is why the other methods
        /// check it before use.
        /// </summary>
        private Rigidbody ball;
        private LineRenderer chain;
        private SpringJoint joint;

        public override void OnEquip()
        {
            Transform stowed = transform.Find(Flail.RestingBall);
            if (stowed != null) stowed.gameObject.SetActive(false);

            // Make runs only while ball is null, so later equips reuse the same ball, joint and
            // chain.
            if (ball == null) Make();
            Vector3 head = MuzzleTransform.position;
            // Starting at 80% of ChainLength below the muzzle places the ball inside the joint's 0
            // to ChainLength range.
            ball.transform.position = head + Vector3.down * Flail.ChainLength * 0.8f;
            // Clearing velocity drops any motion the ball still had when it was last hidden.
            ball.velocity = Vector3.zero;
            ball.gameObject.SetActive(true);
            chain.enabled = true;
        }

        public override void OnUnequip()
        {
            Transform stowed = transform.Find(Flail.RestingBall);
            if (stowed != null) stowed.gameObject.SetActive(true);
            if (ball != null) ball.gameObject.SetActive(false);
            if (chain != null) chain.enabled = false;
        }

        public override void AfterAttack()
        {
            if (ball == null) return;
            // snap the ball ahead along the aim line – the throwing motion
            Vector3 dir = Aim + Vector3.up * 0.3f;
            // VelocityChange ignores mass, so the kick adds 14 units per second whatever BallMass
            // is. The 0.3 upward bias is added before normalising, so a level aim becomes a
            // slightly rising throw.
            ball.AddForce(dir.normalized * 14f, ForceMode.VelocityChange);
        }

        private void Make()
        {
            var go = new GameObject("Flail Ball");
            go.layer = gameObject.layer;
            // The ball hangs off the root with its world position kept, not off the weapon object
            // itself.
            go.transform.SetParent(transform.root, true);
            ball = go.AddComponent<Rigidbody>();
            ball.mass = Flail.BallMass;
            ball.drag = 0.2f;
            ball.angularDrag = 0.5f;
            ball.constraints = RigidbodyConstraints.FreezePositionX; // stay in the play plane
            ball.interpolation = RigidbodyInterpolation.Interpolate;
            // Continuous dynamic detection keeps a fast swing from tunnelling through thin
            // colliders between physics steps.
            ball.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

            // the ball's look: a sphere with gray spikes
            var look = new GameObject("Look");
            look.transform.SetParent(go.transform, false);
            WeaponModels.Build(look.transform, new WeaponModel()
                .Ball(Vector3.zero, 0.34f)
                .Box(Vector3.zero, new Vector3(0.36f, 0.08f, 0.08f))
                .Paint("gray")
                .Box(Vector3.zero, new Vector3(0.08f, 0.44f, 0.08f))
                .Paint("gray")
                .Box(Vector3.zero, new Vector3(0.08f, 0.08f, 0.44f))
                .Paint("gray")
                .Box(Vector3.zero, new Vector3(0.08f, 0.40f, 0.08f), 45f)
                .Paint("gray"));

            var col = go.AddComponent<SphereCollider>();
            col.radius = 0.20f;
            // The spike and sphere parts get the weapon's layer too, matching the layer set on the
            // ball itself.
            foreach (Transform t in look.GetComponentsInChildren<Transform>()) t.gameObject.layer = gameObject.layer;

            var ctrl = go.AddComponent<FlailBall>();
            // FlailBall calls back through Owner, so this link is set before the joint can swing
            // the ball into anything.
            ctrl.Owner = this;

            joint = go.AddComponent<SpringJoint>();
            joint.connectedBody = GetComponent<Rigidbody>();
            joint.autoConfigureConnectedAnchor = false;
            joint.anchor = Vector3.zero;
            // connectedAnchor is in the connected body's local space, hence the muzzle position
            // converted with InverseTransformPoint.
            joint.connectedAnchor = transform.InverseTransformPoint(MuzzleTransform.position);
            // With minDistance 0 and maxDistance ChainLength, the stiff 4000 spring with light
            // damping acts on the ball only when it strays past that range.
            joint.minDistance = 0f;
            joint.maxDistance = Flail.ChainLength;
            joint.spring = 4000f;
            joint.damper = 4f;
            joint.enableCollision = false;

            // the chain: a sagging line from the handle to the ball, simulated by hand
            var c = new GameObject("Flail Chain");
            // As a child of the ball, the chain's object is hidden together with the ball.
            c.transform.SetParent(go.transform, false);
            chain = c.AddComponent<LineRenderer>();
            chain.sharedMaterial = Fx.Glow(0.25f);
            chain.useWorldSpace = true;
            // Six points match the loop in LateUpdate, which writes world positions because
            // useWorldSpace is on.
            chain.positionCount = 6;
            chain.startWidth = chain.endWidth = 0.045f;
            chain.startColor = chain.endColor = new Color(0.55f, 0.55f, 0.6f);
        }

        // sag the chain: interpolate handle->ball with a dip in the middle
        private void LateUpdate()
        {
            if (ball == null || !ball.gameObject.activeSelf || chain == null) return;
            Vector3 from = MuzzleTransform.position;
            Vector3 to = ball.position;
            // slack is 1 with the ball on the muzzle and 0 at or past ChainLength. At 80% of the
            // chain it is 0.2, a dip of 0.2 × 0.4 = 0.08 scaled by sin(tπ), about 0.076 at the two
            // middle points.
            float slack = Mathf.Clamp01(1f - Vector3.Distance(from, to) / Flail.ChainLength);
            for (int i = 0; i < 6; i++)
            {
                // t runs 0, 0.2 … 1, so the end points land exactly on the muzzle and the ball,
                // where sin(tπ) is 0.
                float t = i / 5f;
                Vector3 p = Vector3.Lerp(from, to, t) + Vector3.down * Mathf.Sin(t * Mathf.PI) * slack * 0.4f;
                // Every point gets x = -0.05 whatever the x of muzzle and ball, keeping the drawn
                // chain flat in one plane.
                p.x = -0.05f;
                chain.SetPosition(i, p);
            }
        }

        // called by FlailBall when it hits someone
        internal void Struck(Controller victim, BodyPart part, Vector3 point, Vector3 velocity, float speed)
        {
            // Damage rises linearly above MinSpeed from a base of 12 and is capped at MaxDamage.
            // Knockback is half the speed held between 3 and 14, so speed 10 gives 5 and speed 40
            // gives 14.
            float damage = Mathf.Min(Flail.MaxDamage, (speed - Flail.MinSpeed) * Flail.DamagePerSpeed + 12f);
            var hit = new PlayerHit { Victim = victim, Part = part, Point = point };
            // When Hits.Damage returns false, none of the sounds, flash or shake play.
            if (!Hits.Damage(Owner, hit, damage, velocity, Mathf.Clamp(speed * 0.5f, 3f, 14f), true)) return;
            Sounds.Play(Owner, Snd.Punch, Mathf.Clamp01(speed / 20f) + 0.3f);
            Sounds.Play(Owner, Snd.Rattle, 0.5f);
            Fx.Flash(point, Color.white, 0.5f + speed * 0.04f, 0.12f);
            Fx.Shake(velocity.normalized * Mathf.Min(0.8f, speed * 0.04f));
        }

        private void OnDestroy()
        {
            if (ball != null) Object.Destroy(ball.gameObject);
        }
    }

    internal sealed class FlailBall : MonoBehaviour
    {
        public FlailBehaviour Owner;
        /// <summary>
        /// Time before which further hits are ignored. It is set 0.2 s ahead after each strike, so
        /// repeated contacts from one swing count once.
        /// </summary>
        private float nextHit;

        private void OnCollisionEnter(Collision c)
        {
            // Hits count only while the flail is held; a loose ball resting or bumping does
            // nothing.
            if (Owner == null || !Owner.IsHeld || Time.time < nextHit) return;
            float speed = c.relativeVelocity.magnitude;
            if (speed < Flail.MinSpeed) return;          // just bumped around
            Rigidbody body = c.rigidbody;
            BodyPart part = body != null ? body.GetComponent<BodyPart>() : null;
            // The victim is looked up on the root of the struck body. Missing parts, the flail's
            // own wielder and gun parts all fall through to the wall case.
            Controller victim = body != null ? body.transform.root.GetComponent<Controller>() : null;
            if (part == null || victim == null || victim == Owner.Owner || part.isGun)       // a wall gets a clank
            {
                if (speed > 12f) Sounds.Play(Owner.Owner, Snd.Clank, 0.3f);
                return;
            }
            nextHit = Time.time + 0.2f;
            // The first contact point is used, or the struck body's position if there is none. The
            // negated relative velocity is passed on as the hit direction.
            Owner.Struck(victim, part, c.contacts.Length > 0 ? c.contacts[0].point : body.position, -c.relativeVelocity, speed);
        }
    }
}
