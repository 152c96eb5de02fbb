// Small working replacement for WeaponFramework's movement helpers (push, teleport, clearance, line of sight, walls), written from its callers.
using System.Collections.Generic;
using UnityEngine;

namespace WeaponFramework
{
    public static class Moves
    {
        /// <summary>A velocity change on every (non-kinematic) body of the ragdoll.</summary>
        public static void Push(Controller c, Vector3 velocity)
        {
            if (c == null) return;
            foreach (Rigidbody rb in Players.Bodies(c))
            {
                if (rb == null || rb.isKinematic) continue;
                rb.AddForce(velocity, ForceMode.VelocityChange);
            }
        }

        /// <summary>A velocity change on the torso only.</summary>
        public static void PushTorso(Controller c, Vector3 velocity)
        {
            Rigidbody t = Players.Torso(c);
            if (t != null && !t.isKinematic) t.AddForce(velocity, ForceMode.VelocityChange);
        }

        /// <summary>Moves every body of the ragdoll by offset; the velocity is kept or cleared.</summary>
        public static void Teleport(Controller c, Vector3 offset, bool keepVelocity = false)
        {
            if (c == null) return;
            Rigidbody[] bodies = Players.Bodies(c);
            var targets = new Vector3[bodies.Length];
            for (int i = 0; i < bodies.Length; i++) targets[i] = bodies[i].transform.position + offset;
            // Parents first, so a body that moves with its parent is then set where it belongs.
            var order = new List<int>();
            for (int i = 0; i < bodies.Length; i++) order.Add(i);
            order.Sort((x, y) => Depth(bodies[x].transform).CompareTo(Depth(bodies[y].transform)));
            foreach (int i in order)
            {
                Rigidbody rb = bodies[i];
                rb.transform.position = targets[i];
                rb.position = targets[i];
                if (!keepVelocity && !rb.isKinematic)
                {
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
            }
        }

        private static int Depth(Transform t)
        {
            int d = 0;
            while (t.parent != null) { t = t.parent; d++; }
            return d;
        }

        /// <summary>
        /// Free distance from the player's centre along dir, up to max: the first solid that is not
        /// a player stops it (three rays: the centre and both sides at radius), less skin. portal is
        /// true when it stopped at a portal.
        /// </summary>
        public static float Clearance(Controller who, Vector3 dir, float max, out bool portal, float radius = 0.2f, float skin = 0f)
        {
            portal = false;
            if (dir.sqrMagnitude < 1e-8f) return max;
            dir = dir.normalized;
            Vector3 from = who != null ? Players.Center(who) : Vector3.zero;
            // the side offset lies in the play plane, across dir
            Vector3 side = new Vector3(0f, -dir.z, dir.y);
            if (side.sqrMagnitude < 1e-6f) side = Vector3.up;
            side = side.normalized * Mathf.Max(0f, radius);

            float best = max;
            RaycastHit bestHit = default(RaycastHit);
            bool found = false;
            Vector3[] origins = radius > 0f ? new[] { from, from + side, from - side } : new[] { from };
            foreach (Vector3 o in origins)
            {
                foreach (RaycastHit h in Physics.RaycastAll(o, dir, max, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (h.collider == null || Players.OwnerOf(h.collider) != null) continue;
                    if (IsPlayerLayer(h.collider.gameObject.layer)) continue;
                    if (h.collider.GetComponentInParent<Projectile>() != null) continue;
                    if (h.distance < best) { best = h.distance; bestHit = h; found = true; }
                }
            }
            if (found) portal = AtPortal(bestHit);
            return Mathf.Max(0f, best - skin);
        }

        /// <summary>No static scenery between a and b.</summary>
        public static bool LineOfSight(Vector3 a, Vector3 b)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            if (len < 1e-5f) return true;
            foreach (RaycastHit h in Physics.RaycastAll(a, d / len, len, ~0, QueryTriggerInteraction.Ignore))
                if (IsWall(h.collider)) return false;
            return true;
        }

        /// <summary>Static scenery: a solid collider with no rigidbody, not a player, not a WF shot or gadget.</summary>
        public static bool IsWall(Collider c)
        {
            if (c == null || c.isTrigger || c.attachedRigidbody != null) return false;
            if (IsPlayerLayer(c.gameObject.layer)) return false;
            if (Players.OwnerOf(c) != null) return false;
            if (c.GetComponentInParent<Projectile>() != null || c.GetComponentInParent<Deployable>() != null) return false;
            return true;
        }

        internal static bool IsPlayerLayer(int layer) { return layer >= 8 && layer <= 11; }

        /// <summary>
        /// A portal at the hit: the collider (or a parent) is named like one or carries a component
        /// whose type name contains "Portal", or a portal object sits on the surface near the point.
        /// </summary>
        internal static bool AtPortal(RaycastHit h)
        {
            if (h.collider != null)
            {
                for (Transform t = h.collider.transform; t != null; t = t.parent)
                {
                    if (t.name.Contains("Portal")) return true;
                    foreach (Component c in t.GetComponents<Component>())
                        if (c != null && c.GetType().Name.Contains("Portal")) return true;
                }
            }
            foreach (MonoBehaviour m in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (m == null || m.GetType().Name != "Portal") continue;
                if ((m.transform.position - h.point).magnitude <= 1.6f) return true;
            }
            return false;
        }
    }
}
