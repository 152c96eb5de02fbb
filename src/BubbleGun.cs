/*
 * Defines a bubble weapon that traps players instead of damaging them. Define builds the gun model
 * and its registration data. BubbleGunBehaviour fires a slow, bobbing BubbleShot on each attack,
 * and a shot that touches a player adds a Bubbled component to that player. Bubbled lifts the
 * player's rigidbodies and stuns them until its hold time runs out, the player dies or loses
 * health, or play leaves both the fight and the menu. It then restores the bodies and pops with a
 * flash. BubbleRing draws the soap circle for both the shot and the trapped player, and deletes
 * itself when the transform it follows is gone.
 */
namespace Arsenal
{
    using System.Collections.Generic;
    using UnityEngine;
    using WeaponFramework;

    // Floats rather than flies. Any hit at all pops the bubble. No damage though.
    internal static class BubbleGun
    {
        public static readonly Color Soap = new Color(0.7f, 0.95f, 1f, 0.9f);
        public const float Speed = 9f;
        /// <summary>
        /// Seconds a trapped player stays bubbled before Bubbled pops on its own.
        /// </summary>
        public const float Hold = 3f;
        /// <summary>
        /// Target upward speed that Bubbled blends every trapped body toward once its ramp-up is
        /// complete.
        /// </summary>
        public const float Rise = 2.4f;

        public static WeaponDefinition Define()
        {
            var m = new WeaponModel { Grip = new Vector3(0f, -0.05f, -0.05f), Muzzle = new Vector3(0f, 0.08f, 0.50f) };
            m.Box(new Vector3(0f, -0.119f, -0.059f), new Vector3(0.07f, 0.231f, 0.09f), 14f);
            m.Box(new Vector3(0f, 0.04f, 0.10f), new Vector3(0.09f, 0.14f, 0.36f));
            m.Cylinder(new Vector3(0f, 0.18f, -0.02f), 0.13f, 0.14f, 90f, new Color(1f, 0.45f, 0.75f));
            m.Disc(new Vector3(0f, 0.08f, 0.39f), 0.24f, 0.05f);
            m.Disc(new Vector3(0f, 0.08f, 0.39f), 0.15f, 0.06f, new Color(0.7f, 0.95f, 1f));
            m.Glow(new Vector3(0f, 0.12f, 0.12f), new Vector3(0.1f, 0.03f, 0.16f), new Color(1f, 0.5f, 0.8f), 1.5f);
            return new WeaponDefinition("arsenal.bubblegun", "BUBBLE GUN", default(VanillaWeapon))
            {
                Category = "party",
                Description = "Traps players in bubbles that float away. Any hit pops them.",
                Stats = { { "DAMAGE", "NONE, TRAPS" } },
                Rarity = 6, Ammo = 8, Cooldown = 0.35f,
                Model = m,
                Behaviour = typeof(BubbleGunBehaviour),
            };
        }
    }

    internal sealed class BubbleGunBehaviour : WeaponBehaviour
    {
        public override bool OnAttack()
        {
            // Adds a random offset of up to 0.08 before normalizing, so repeated shots fan out
            // slightly around the aim.
            var dir = (Aim + Random.insideUnitSphere * 0.08f).normalized;
            var s = Projectile.Fire<BubbleShot>(Owner, Muzzle, dir * BubbleGun.Speed, null,
                                                null, 0.12f, 0.15f);
            s.Life = 2.6f;
            s.Radius = 0.3f;
            // The shot's only effect on a player is the Bubbled component it adds, so damage is
            // zero and it cannot be blocked.
            s.Damage = 0f;
            s.Gravity = -0.03f;
            s.Drag = 0.25f;
            s.Blockable = false;
            Sounds.Play(Owner, Snd.Blow, 0.8f);
            return true;
        }
    }

    internal sealed class BubbleShot : Projectile
    {
        private BubbleRing ring;

        protected override void Spawned()
        {
            ring = BubbleRing.Make(transform, 0.32f);
        }

        protected override void Tick(float dt)
        {
            // Adds a vertical acceleration that swings between +0.8 and −0.8 per second as Age
            // grows, so the bubble bobs with a period of about 1.05 s (2π / 6).
            Velocity += new Vector3(0f, Mathf.Sin(Age * 6f) * 0.8f, 0f) * dt;
        }

        protected override void OnHitPlayer(PlayerHit h)
        {
            var v = h.Victim;
            // A player already in a bubble keeps the existing component, so a second shot neither
            // restarts the 3-second hold nor changes the recorded shooter.
            if (v.GetComponent<Bubbled>() == null) v.gameObject.AddComponent<Bubbled>().By = Owner;
            Sounds.Play(Owner, Snd.Blow, 0.6f);
            Die();
        }

        protected override void OnHitWall(RaycastHit h) { Pop(); }
        protected override void OnHitObject(Rigidbody rb, RaycastHit h) { Pop(); }
        protected override void OnExpire() { Pop(); }

        private void Pop()
        {
            Fx.Flash(transform.position, BubbleGun.Soap, 0.6f, 0.12f);
            Sounds.Play(Owner, Snd.Pop, 0.5f);
            Die();
        }

        /// <summary>
        /// The ring is a separate, unparented object, so it is destroyed here on every path that
        /// ends the shot.
        /// </summary>
        public override void Die()
        {
            if (ring != null) Object.Destroy(ring.gameObject);
            base.Die();
        }
    }

    // Floats players upward while it lasts. Pop it and you drop.
    internal sealed class Bubbled : MonoBehaviour
    {
        public Controller By;
        private float until, health;
        private BubbleRing ring;
        private HealthHandler hh;
        private readonly List<Rigidbody> floated = new List<Rigidbody>();
        private readonly Dictionary<Rigidbody, Vector2> drags = new Dictionary<Rigidbody, Vector2>();
        private float started;

        private void Start()
        {
            // Awake has already set started, and the health captured here is the baseline that
            // FixedUpdate uses to detect a hit.
            until = Time.time + BubbleGun.Hold;
            hh = GetComponent<HealthHandler>();
            health = hh != null ? hh.health : 0f;
            var torso = Players.Torso(GetComponent<Controller>());
            ring = BubbleRing.Make(torso != null ? torso.transform : transform, 1.15f);
        }

        private void FixedUpdate()
        {
            var v = GetComponent<Controller>();
            // Counts as a hit only when health falls more than 0.5 below the captured value, for
            // example 100 to 99.4; smaller drops are ignored.
            bool hit = hh != null && hh.health < health - 0.5f;
            if (Time.time >= until || Players.IsDead(v) || hit || (!GameManager.inFight && !GameManager.stillInMenu))
                { Pop(); return; }

            // The lift ramps from zero to full over 0.4 s after Awake: at 0.2 s it is 2.4 × 0.5 =
            // 1.2, with a sideways sway of up to 0.6 along z.
            var rise = new Vector3(0f, BubbleGun.Rise * Mathf.Clamp01((Time.time - started) * 2.5f),
                                   Mathf.Sin(Time.time * 2.2f) * 0.6f);
            // The short stun is renewed on every physics step while the bubble lasts.
            Status.Stun(v, 0.15f);
            foreach (var b in Players.Bodies(v))
            {
                if (b.isKinematic) continue;
                // Only bodies whose gravity this component turned off are recorded, so OnDestroy
                // leaves alone any body that already had gravity off.
                if (b.useGravity) { b.useGravity = false; floated.Add(b); }
                // Each body's own drag and angular drag are kept, so OnDestroy can give them back.
                if (!drags.ContainsKey(b)) drags[b] = new Vector2(b.drag, b.angularDrag);
                b.drag = 0f;
                b.angularDrag = 0.5f;
                // Moves 60% of the way toward the target velocity each step, so the body eases
                // into the float instead of snapping to it.
                b.velocity = Vector3.Lerp(b.velocity, rise, 0.6f);
                b.angularVelocity *= 0.8f;
            }
        }

        private void Awake() { started = Time.time; }

        private void OnDestroy()
        {
            // Runs however the component goes, so gravity and drag always come back, even if the
            // player object is destroyed mid-float.
            foreach (var b in floated)
                if (b != null) b.useGravity = true;
            foreach (var d in drags)
                if (d.Key != null) { d.Key.drag = d.Value.x; d.Key.angularDrag = d.Value.y; }
        }

        /// <summary>
        /// Only plays the effects and removes this component; Destroy(this) triggers OnDestroy,
        /// which restores the bodies.
        /// </summary>
        private void Pop()
        {
            var v = GetComponent<Controller>();
            var c = Players.Center(v);
            Fx.Flash(c, BubbleGun.Soap, 1.6f, 0.2f);
            Blast.Ring(c, 1.4f, BubbleGun.Soap, 0.2f);
            Sounds.Play(v, Snd.Pop, 1f);
            if (ring != null) Object.Destroy(ring.gameObject);
            Destroy(this);
        }
    }

    // A circle of soap around someone.
    internal sealed class BubbleRing : MonoBehaviour
    {
        private Transform follow;
        private float radius;
        private LineRenderer lr, shine;
        /// <summary>
        /// The ring uses Points + 1 positions so that the last one, at angle 2π, lands on the first
        /// and closes the loop.
        /// </summary>
        private const int Points = 24;

        public static BubbleRing Make(Transform follow, float radius)
        {
            var go = new GameObject("WF Bubble");
            go.AddComponent<RemoveOnLevelChange>();
            var r = go.AddComponent<BubbleRing>();
            r.follow = follow; r.radius = radius;
            r.lr = Line(go, BubbleGun.Soap, 0.05f, Points + 1);
            var s = new GameObject("Shine");
            s.transform.SetParent(go.transform, false);
            r.shine = Line(s, new Color(1f, 1f, 1f, 0.8f), 0.04f, 5);
            // Called once at creation so the lines have positions before the first frame is
            // rendered.
            r.LateUpdate();
            return r;
        }

        private static LineRenderer Line(GameObject go, Color c, float w, int n)
        {
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = Fx.Glow(1.6f);
            lr.useWorldSpace = true;
            lr.positionCount = n;
            lr.startWidth = lr.endWidth = w;
            lr.startColor = lr.endColor = c;
            return lr;
        }

        private void LateUpdate()
        {
            // When the followed transform is destroyed, the ring removes itself, and that includes
            // a trapped player's torso.
            if (follow == null) { Destroy(gameObject); return; }
            var c = Fx.Front(follow.position) + Vector3.left * 0.1f;
            // wob swings between 0.95 and 1.05; height is multiplied by it and depth divided by
            // it, so the circle squashes one way and then the other.
            float wob = 1f + 0.05f * Mathf.Sin(Time.time * 7f);
            for (int i = 0; i <= Points; i++)
            {
                float a = (float)i / Points * Mathf.PI * 2f;
                lr.SetPosition(i, c + new Vector3(0f, Mathf.Sin(a) * radius * wob, Mathf.Cos(a) * radius / wob));
            }
            for (int i = 0; i < 5; i++)
            {
                // Five points from 0.55π to 0.87π at three quarters of the radius draw a short
                // highlight arc on the upper side of the ring.
                float a = Mathf.PI * (0.55f + i * 0.08f);
                shine.SetPosition(i, c + new Vector3(0f, Mathf.Sin(a) * radius * 0.75f, Mathf.Cos(a) * radius * 0.75f));
            }
        }
    }
}
