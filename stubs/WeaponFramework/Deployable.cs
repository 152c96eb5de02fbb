// Small working replacement for WeaponFramework's Deployable (a placed gadget that arms, watches for players and expires), written from its callers.
using System.Collections.Generic;
using UnityEngine;

namespace WeaponFramework
{
    /// <summary>
    /// A gadget on the map. Place sets it on the ground below the given point (its model under a
    /// child "Look", shifted by offset), then calls Placed. Every frame: Age grows; after ArmTime it
    /// is Armed (OnArmed once); Tick; while armed, OnPlayerNear for each eligible player with a body
    /// part within TriggerRadius (0 = timer only; the owner only with TriggeredByOwner); at Life,
    /// OnExpire (default Remove). MaxPerOwner (0 = no cap) keeps the newest of a type per owner;
    /// it is applied on the first frame, after the caller has set it.
    /// </summary>
    public class Deployable : MonoBehaviour
    {
        public float ArmTime = 0.5f;
        public float Life = 30f;
        public float TriggerRadius = 1f;
        public bool TriggeredByOwner;
        public int MaxPerOwner;

        public Controller Owner { get; private set; }
        public float Age { get; private set; }
        public bool Armed { get; private set; }

        private static readonly List<Deployable> live = new List<Deployable>();
        private static long placedCount;
        private long order;
        private bool removed, expired, capped;
        private bool follow;
        private Transform ground;
        private Vector3 groundLocal;

        /// <summary>
        /// Places a T at the ground below at. follow: it rides the surface it stands on (a moving
        /// platform). offset shifts the "Look" model. stackOffset: placed where another of the same
        /// type stands, it goes on top of that one, at its position plus stackOffset.
        /// </summary>
        public static T Place<T>(Controller owner, Vector3 at, WeaponModel model = null, bool follow = false,
            Vector3 offset = default(Vector3), Vector3 stackOffset = default(Vector3)) where T : Deployable
        {
            Vector3 spot = at;
            Transform groundT = null;
            RaycastHit h;
            if (Ground(at + Vector3.up * 0.25f, 8f, out h)) { spot = h.point; groundT = h.collider.transform; }

            if (stackOffset != Vector3.zero)
            {
                for (int guard = 0; guard < 8; guard++)
                {
                    Deployable under = null;
                    foreach (Deployable d in live)
                    {
                        if (d == null || d.removed || d.GetType() != typeof(T)) continue;
                        Vector3 diff = d.transform.position - spot;
                        if (Mathf.Abs(diff.z) < 0.5f && Mathf.Abs(diff.y) < 0.5f) { under = d; break; }
                    }
                    if (under == null) break;
                    spot = under.transform.position + stackOffset;
                    groundT = under.transform;
                }
            }

            var go = new GameObject("WF " + typeof(T).Name);
            go.transform.position = spot;
            var look = new GameObject("Look").transform;
            look.SetParent(go.transform, false);
            look.localPosition = offset;
            if (model != null) WeaponModels.Build(look, model);

            T dep = go.AddComponent<T>();
            dep.Owner = owner;
            dep.follow = follow;
            if (follow && groundT != null)
            {
                dep.ground = groundT;
                dep.groundLocal = groundT.InverseTransformPoint(spot);
            }
            dep.order = placedCount++;
            live.RemoveAll(d => d == null);
            live.Add(dep);
            dep.Placed();
            return dep;
        }

        /// <summary>A downward ray to the first solid that is not a player, shot or gadget.</summary>
        public static bool Ground(Vector3 from, float maxDown, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            bool found = false;
            float best = float.MaxValue;
            foreach (RaycastHit h in Physics.RaycastAll(from, Vector3.down, maxDown, ~0, QueryTriggerInteraction.Ignore))
            {
                Collider c = h.collider;
                if (c == null || c.isTrigger) continue;
                if (Moves.IsPlayerLayer(c.gameObject.layer) || Players.OwnerOf(c) != null) continue;
                if (c.GetComponentInParent<Projectile>() != null || c.GetComponentInParent<Deployable>() != null) continue;
                if (h.distance < best) { best = h.distance; hit = h; found = true; }
            }
            return found;
        }

        public void Remove()
        {
            if (removed) return;
            removed = true;
            live.Remove(this);
            if (this != null) Destroy(gameObject);
        }

        // ---- hooks ----

        protected virtual void Placed() { }
        protected virtual void Tick() { }
        protected virtual void OnArmed() { }
        protected virtual void OnPlayerNear(Controller c) { }
        protected virtual void OnExpire() { Remove(); }

        // ---- the frame ----

        private void Update()
        {
            if (removed) return;
            if (!capped)
            {
                capped = true;
                ApplyCap();
                if (removed) return;
            }
            Age += Time.deltaTime;
            if (follow && ground != null) transform.position = ground.TransformPoint(groundLocal);

            if (!Armed && Age >= ArmTime)
            {
                Armed = true;
                OnArmed();
                if (removed) return;
            }

            Tick();
            if (removed) return;

            if (Armed && TriggerRadius > 0f)
            {
                foreach (Controller c in Players.Alive)
                {
                    if (c == Owner && !TriggeredByOwner) continue;
                    if (!Near(c)) continue;
                    OnPlayerNear(c);
                    if (removed) return;
                }
            }

            if (!expired && Age >= Life)
            {
                expired = true;
                OnExpire();
            }
        }

        private bool Near(Controller c)
        {
            Vector3 p = transform.position;
            float r2 = TriggerRadius * TriggerRadius;
            foreach (BodyPart part in Players.Parts(c))
                if (Players.BoxOf(part).SqrDistance(p) <= r2) return true;
            return false;
        }

        /// <summary>Removes the oldest of this type and owner beyond MaxPerOwner.</summary>
        private void ApplyCap()
        {
            if (MaxPerOwner <= 0) return;
            live.RemoveAll(d => d == null);
            var mine = new List<Deployable>();
            foreach (Deployable d in live)
                if (!d.removed && d.GetType() == GetType() && d.Owner == Owner) mine.Add(d);
            mine.Sort((a, b) => a.order.CompareTo(b.order));
            for (int i = 0; i < mine.Count - MaxPerOwner; i++) mine[i].Remove();
        }
    }
}
