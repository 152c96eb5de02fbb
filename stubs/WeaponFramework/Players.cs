// Small working replacement for WeaponFramework's Players helpers (who is alive, where a player is, their bodies, colour and aim), written from its callers.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace WeaponFramework
{
    public static class Players
    {
        /// <summary>The living players, a fresh list each call (callers may keep or edit it).</summary>
        public static List<Controller> Alive
        {
            get
            {
                var list = new List<Controller>();
                ControllerHandler h = ControllerHandler.Instance;
                if (h == null || h.players == null) return list;
                foreach (Controller c in h.players)
                    if (c != null && !IsDead(c)) list.Add(c);
                return list;
            }
        }

        /// <summary>The body centre: the torso, else the hip, else the mean of the bodies, else the root.</summary>
        public static Vector3 Center(this Controller c)
        {
            if (c == null) return Vector3.zero;
            Rigidbody t = Torso(c);
            if (t != null) return t.transform.position;
            Rigidbody h = Hip(c);
            if (h != null) return h.transform.position;
            Rigidbody[] all = Bodies(c);
            int n = 0;
            Vector3 sum = Vector3.zero;
            foreach (Rigidbody r in all)
            {
                if (r == null || r.GetComponent<Weapon>() != null) continue;
                sum += r.transform.position; n++;
            }
            return n > 0 ? sum / n : c.transform.position;
        }

        public static bool IsDead(this Controller c)
        {
            if (c == null) return true;
            CharacterInformation info = c.GetComponent<CharacterInformation>();
            if (info != null && info.isDead) return true;
            HealthHandler hh = c.GetComponent<HealthHandler>();
            return hh != null && hh.health <= 0f;
        }

        /// <summary>Every active rigidbody of the ragdoll, the held weapon's included.</summary>
        public static Rigidbody[] Bodies(Controller c)
        {
            if (c == null) return new Rigidbody[0];
            return c.GetComponentsInChildren<Rigidbody>();
        }

        public static Rigidbody Hip(Controller c)
        {
            if (c == null) return null;
            foreach (BodyPart p in c.GetComponentsInChildren<BodyPart>())
                if (p.name == "Hip") return p.GetComponent<Rigidbody>();
            return null;
        }

        public static Rigidbody Torso(Controller c)
        {
            if (c == null) return null;
            global::Torso t = c.GetComponentInChildren<global::Torso>();
            if (t != null) return t.GetComponent<Rigidbody>();
            foreach (BodyPart p in c.GetComponentsInChildren<BodyPart>())
                if (p.name == "Torso") return p.GetComponent<Rigidbody>();
            return null;
        }

        private static readonly Color[] colours =
        {
            new Color(1f, 0.82f, 0.2f),   // player 1: yellow
            new Color(0.3f, 0.55f, 1f),   // player 2: blue
            new Color(1f, 0.3f, 0.3f),    // player 3: red
            new Color(0.4f, 0.9f, 0.35f)  // player 4: green
        };

        public static Color ColorOf(Controller c)
        {
            if (c == null) return Color.white;
            int i = c.playerID;
            if (i < 0) i = 0;
            return colours[i % colours.Length];
        }

        private static FieldInfo aimField;

        /// <summary>The aim: the forward of Fighting's aim transform, flattened onto the play plane.</summary>
        public static Vector3 Aim(Controller c)
        {
            if (c == null) return Vector3.forward;
            Fighting f = c.GetComponent<Fighting>();
            Transform aim = null;
            if (f != null)
            {
                if (aimField == null)
                    aimField = typeof(Fighting).GetField("aimPosition", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (aimField != null) aim = aimField.GetValue(f) as Transform;
            }
            Vector3 d = aim != null ? aim.forward : Facing(c);
            d.x = 0f;
            if (d.sqrMagnitude < 1e-6f) d = Facing(c);
            return d.normalized;
        }

        /// <summary>Facing as a fallback aim: the torso's forward on the z axis.</summary>
        private static Vector3 Facing(Controller c)
        {
            return new Vector3(0f, 0f, FacingZ(c));
        }

        /// <summary>+1 when the player faces +z, -1 when -z (from the torso's turn).</summary>
        internal static float FacingZ(Controller c)
        {
            if (c == null) return 1f;
            Rigidbody t = Torso(c);
            float z = t != null ? t.transform.forward.z : c.transform.forward.z;
            return z < 0f ? -1f : 1f;
        }

        // ---- internal helpers shared by the combat half ----

        /// <summary>The player owning a collider (a body part or the held weapon), or null.</summary>
        internal static Controller OwnerOf(Component c)
        {
            if (c == null) return null;
            return c.transform.root.GetComponent<Controller>();
        }

        /// <summary>The body parts that can be hit (not the held gun).</summary>
        internal static List<BodyPart> Parts(Controller c)
        {
            var list = new List<BodyPart>();
            if (c == null) return list;
            foreach (BodyPart p in c.GetComponentsInChildren<BodyPart>())
                if (p != null && !p.isGun) list.Add(p);
            return list;
        }

        /// <summary>The box of a body part: its collider's bounds, or a small box round it.</summary>
        internal static Bounds BoxOf(Component part)
        {
            Collider col = part.GetComponent<Collider>();
            if (col != null) return col.bounds;
            return new Bounds(part.transform.position, new Vector3(0.3f, 0.3f, 0.3f));
        }

        /// <summary>
        /// Nearest approach of the segment a..b to a box: returns the distance and gives the segment
        /// parameter t (0..1) and the closest box point. Distance to a convex box along a line is
        /// convex, so a ternary search finds it.
        /// </summary>
        internal static float SegmentToBox(Vector3 a, Vector3 b, Bounds box, out float t, out Vector3 point)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 30; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (box.SqrDistance(Vector3.Lerp(a, b, m1)) <= box.SqrDistance(Vector3.Lerp(a, b, m2))) hi = m2;
                else lo = m1;
            }
            t = (lo + hi) * 0.5f;
            Vector3 p = Vector3.Lerp(a, b, t);
            point = box.ClosestPoint(p);
            return Mathf.Sqrt(box.SqrDistance(p));
        }

        /// <summary>
        /// The body part of c reached by the segment a..b within reach, or null. By default the part
        /// nearest the segment; with firstAlong the one met first going from a to b. t is where along
        /// the segment (0..1) the contact begins.
        /// </summary>
        internal static PlayerHit Nearest(Controller c, Vector3 a, Vector3 b, float reach, out float t, bool firstAlong = false)
        {
            t = 0f;
            PlayerHit best = null;
            float bestKey = float.MaxValue;
            float len = (b - a).magnitude;
            foreach (BodyPart p in Parts(c))
            {
                float pt; Vector3 point;
                float d = SegmentToBox(a, b, BoxOf(p), out pt, out point);
                if (d > reach) continue;
                // where the reach first touches the part, going from a
                float entry = pt;
                if (len > 1e-5f) entry = Mathf.Max(0f, pt - Mathf.Sqrt(Mathf.Max(0f, reach * reach - d * d)) / len);
                float key = firstAlong ? entry + d * 1e-3f : d;
                if (key >= bestKey) continue;
                bestKey = key; t = entry;
                best = new PlayerHit { Victim = c, Part = p, Point = point };
            }
            return best;
        }
    }
}
