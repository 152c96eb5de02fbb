// Small working replacement for WeaponFramework's Projectile (a scripted shot that flies, sweeps and calls hit hooks), written from its callers.
using System.Collections.Generic;
using UnityEngine;

namespace WeaponFramework
{
    /// <summary>
    /// A shot moved by WF each physics step: Velocity plus Gravity (times Physics.gravity) and Drag.
    /// Each step sweeps a sphere of Radius along the move against players (OnHitPlayer), loose bodies
    /// (OnHitObject) and static scenery (OnHitWall); OnExpire after Life seconds of flight.
    /// </summary>
    public class Projectile : MonoBehaviour
    {
        /// <summary>Units per second. A field, so callers may write single components.</summary>
        public Vector3 Velocity;

        public float Damage = 10f;
        public float Push = 3f;
        /// <summary>Seconds of flight until OnExpire (the clock stops while stuck).</summary>
        public float Life = 5f;
        public float Radius = 0.15f;
        /// <summary>Multiplier of Physics.gravity; negative floats up.</summary>
        public float Gravity;
        /// <summary>Fraction of speed lost per second.</summary>
        public float Drag;
        /// <summary>Seconds the owner cannot be hit after firing (or a redirect); 99 or more: never.</summary>
        public float OwnerGrace = 0.15f;
        public bool Pierce;
        public bool Blockable = true;
        public bool FaceVelocity = true;

        public Controller Owner { get; private set; }
        public bool Dead { get; private set; }
        public bool Stuck { get; private set; }
        /// <summary>Seconds since fired.</summary>
        public float Age { get; private set; }

        private readonly HashSet<Controller> hit = new HashSet<Controller>();
        private float graceFrom;
        private float flown;
        private bool expired;
        private LineRenderer trail;
        private readonly List<Vector3> trailPoints = new List<Vector3>();
        private const int TrailLength = 8;

        /// <summary>Makes a shot: a GameObject with T, the model built on it, an optional trail.</summary>
        public static T Fire<T>(Controller owner, Vector3 from, Vector3 velocity, WeaponModel model = null,
            Color? trail = null, float radius = 0.15f, float gravity = 0f) where T : Projectile
        {
            var go = new GameObject("WF " + typeof(T).Name);
            go.transform.position = from;
            if (velocity.sqrMagnitude > 1e-6f) go.transform.rotation = Quaternion.LookRotation(velocity);
            if (model != null)
            {
                WeaponModels.Build(go.transform, model);
                // A flying shot is not scenery: its parts must not block other sweeps.
                foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
            }
            T p = go.AddComponent<T>();
            p.Owner = owner;
            p.Velocity = velocity;
            p.Radius = radius;
            p.Gravity = gravity;
            if (trail.HasValue) p.MakeTrail(trail.Value);
            p.Spawned();
            return p;
        }

        // ---- hooks ----

        protected virtual void Spawned() { }

        /// <summary>Once per physics step while flying, before the move.</summary>
        protected virtual void Tick(float dt) { }

        /// <summary>Default: Damage and Push along the flight, then die unless Pierce.</summary>
        protected virtual void OnHitPlayer(PlayerHit h)
        {
            Hits.Damage(Owner, h, Damage, Velocity, Push);
            if (!Pierce) Die();
        }

        /// <summary>Default: shoves the body, then dies.</summary>
        protected virtual void OnHitObject(Rigidbody rb, RaycastHit h)
        {
            if (rb != null && !rb.isKinematic && Velocity.sqrMagnitude > 1e-6f)
                rb.AddForceAtPosition(Velocity.normalized * Mathf.Max(1f, Push), h.point, ForceMode.VelocityChange);
            Die();
        }

        protected virtual void OnHitWall(RaycastHit h) { Die(); }

        protected virtual void OnExpire() { Die(); }

        /// <summary>Default block: the game's block, then the shot flies back at its shooter owned by the blocker (or dies).</summary>
        protected virtual void OnBlocked(Controller by)
        {
            BlockHandler bh = by != null ? by.GetComponent<BlockHandler>() : null;
            if (bh != null) bh.DoBlock();
            if (Owner != null && Owner != by && !Players.IsDead(Owner) && Velocity.sqrMagnitude > 1e-4f)
            {
                Vector3 back = Players.Center(Owner) - transform.position;
                back.x = 0f;
                Redirect(by, back.sqrMagnitude > 1e-6f ? back : -Velocity);
            }
            else Die();
        }

        // ---- actions ----

        public virtual void Die()
        {
            if (Dead) return;
            Dead = true;
            Velocity = Vector3.zero;
            if (this != null) Object.Destroy(gameObject);
        }

        /// <summary>Stops in place and stays alive (Stuck); no more flight, hits or expiry.</summary>
        public void Stick()
        {
            Stuck = true;
            Velocity = Vector3.zero;
        }

        /// <summary>Reflects off the surface, keeping restitution of the speed into it.</summary>
        public void Bounce(RaycastHit h, float restitution = 0.6f)
        {
            Vector3 n = h.normal;
            if (n.sqrMagnitude < 1e-6f) n = Velocity.sqrMagnitude > 1e-6f ? -Velocity.normalized : Vector3.up;
            n = n.normalized;
            float into = Vector3.Dot(Velocity, n);
            if (into < 0f)
            {
                Vector3 along = Velocity - into * n;
                Velocity = along * 0.9f - into * restitution * n;
            }
            if (h.point != Vector3.zero) transform.position = h.point + n * (Radius + 0.01f);
        }

        /// <summary>Re-aims the shot (same speed) and hands it to a new owner; forgets who it hit.</summary>
        public void Redirect(Controller newOwner, Vector3 dir)
        {
            float speed = Velocity.magnitude;
            if (dir.sqrMagnitude > 1e-8f) Velocity = dir.normalized * speed;
            Owner = newOwner;
            hit.Clear();
            graceFrom = Age;
            if (FaceVelocity && Velocity.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(Velocity);
        }

        public void ResetHits() { hit.Clear(); }

        // ---- the flight step ----

        /// <summary>The flight step (a Harmony target: keep it declared here).</summary>
        protected virtual void FixedUpdate()
        {
            if (Dead) return;
            float dt = Time.fixedDeltaTime;
            Age += dt;
            if (Stuck) return;

            Tick(dt);
            if (Dead || Stuck || this == null) return;

            if (Gravity != 0f) Velocity += Physics.gravity * Gravity * dt;
            if (Drag > 0f) Velocity *= Mathf.Max(0f, 1f - Drag * dt);

            Step(dt);
            if (Dead || Stuck || this == null) return;

            if (FaceVelocity && Velocity.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(Velocity);
            UpdateTrail();

            flown += dt;
            if (!expired && flown >= Life)
            {
                expired = true;
                OnExpire();
            }
        }

        private enum Kind { Player, Object, Wall }

        private struct Contact
        {
            public Kind Kind;
            public float Distance;
            public PlayerHit Player;
            public RaycastHit Hit;
        }

        private void Step(float dt)
        {
            Vector3 pos = transform.position;
            Vector3 move = Velocity * dt;
            float len = move.magnitude;
            Vector3 dir = len > 1e-6f ? move / len : Vector3.zero;
            Vector3 end = pos + move;
            var contacts = new List<Contact>();

            foreach (Controller c in Players.Alive)
            {
                if (hit.Contains(c)) continue;
                if (c == Owner && (OwnerGrace >= 99f || Age - graceFrom < OwnerGrace)) continue;
                float t;
                PlayerHit h = Players.Nearest(c, pos, end, Radius, out t, true);
                if (h != null) contacts.Add(new Contact { Kind = Kind.Player, Distance = t * len, Player = h });
            }

            if (len > 1e-6f)
            {
                // the centre ray reaches Radius further; two side rays cover the sphere's width
                Vector3 side = new Vector3(0f, -dir.z, dir.y);
                if (side.sqrMagnitude < 1e-6f) side = Vector3.up;
                side = side.normalized * Radius * 0.9f;
                Solids(pos, dir, len + Radius, Radius, contacts);
                if (Radius > 0.01f)
                {
                    Solids(pos + side, dir, len, 0f, contacts);
                    Solids(pos - side, dir, len, 0f, contacts);
                }
            }

            contacts.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            var seen = new HashSet<Collider>();
            foreach (Contact k in contacts)
            {
                if (k.Kind != Kind.Player)
                {
                    if (seen.Contains(k.Hit.collider)) continue;
                    seen.Add(k.Hit.collider);
                }
                Vector3 at = pos + dir * k.Distance;
                transform.position = at;
                Vector3 before = Velocity;

                if (k.Kind == Kind.Player)
                {
                    Controller v = k.Player.Victim;
                    if (hit.Contains(v)) continue;
                    hit.Add(v);
                    if (Blockable && Hits.Blocks(v, Velocity)) OnBlocked(v);
                    else OnHitPlayer(k.Player);
                }
                else
                {
                    Vector3 n = k.Hit.normal;
                    // A floor touched at walking pace is a rest, not a hit: settle on it.
                    if (k.Kind == Kind.Wall && n.y > 0.5f && Vector3.Dot(Velocity, n) > -0.5f)
                    {
                        float into = Vector3.Dot(Velocity, n);
                        if (into < 0f) Velocity -= into * n;
                        Velocity *= Mathf.Max(0f, 1f - 5f * dt);
                        return;
                    }
                    if (k.Kind == Kind.Wall) OnHitWall(k.Hit);
                    else OnHitObject(k.Hit.collider.attachedRigidbody, k.Hit);
                }

                if (Dead || Stuck || this == null) return;
                if (transform.position != at) return;               // the hook moved it itself
                if (k.Kind == Kind.Player && Velocity == before) continue; // flying on through players
                return;                                               // turned, slowed or bounced: stop here
            }
            transform.position = end;
        }

        /// <summary>Adds the solids a ray meets: loose bodies as objects, scenery as walls.</summary>
        private void Solids(Vector3 from, Vector3 dir, float length, float back, List<Contact> into)
        {
            foreach (RaycastHit h in Physics.RaycastAll(from, dir, length, ~0, QueryTriggerInteraction.Ignore))
            {
                Collider c = h.collider;
                if (c == null || c.isTrigger) continue;
                if (c.transform.IsChildOf(transform)) continue;
                if (Moves.IsPlayerLayer(c.gameObject.layer) || Players.OwnerOf(c) != null) continue;
                if (c.GetComponentInParent<Projectile>() != null || c.GetComponentInParent<Deployable>() != null) continue;
                Kind kind = c.attachedRigidbody != null ? Kind.Object : Kind.Wall;
                into.Add(new Contact { Kind = kind, Distance = Mathf.Max(0f, h.distance - back), Hit = h });
            }
        }

        // ---- trail ----

        private void MakeTrail(Color color)
        {
            var go = new GameObject("Trail");
            go.transform.SetParent(transform, false);
            trail = Lines.Make(go, color, Mathf.Max(0.03f, Radius * 0.8f));
            Color end = color; end.a = 0f;
            trail.endColor = end;
            trail.endWidth = 0f;
            trailPoints.Add(transform.position);
            trail.positionCount = 1;
            trail.SetPosition(0, transform.position);
        }

        private void UpdateTrail()
        {
            if (trail == null) return;
            trailPoints.Insert(0, transform.position);
            if (trailPoints.Count > TrailLength) trailPoints.RemoveAt(trailPoints.Count - 1);
            trail.positionCount = trailPoints.Count;
            for (int i = 0; i < trailPoints.Count; i++) trail.SetPosition(i, trailPoints[i]);
        }
    }
}
