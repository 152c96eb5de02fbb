// Stand-in for the Unity engine (UnityEngine.dll): simple physics — box/sphere colliders, rigidbodies, queries, contacts, springs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32,
        FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    public enum PhysicMaterialCombine { Average = 0, Multiply = 1, Minimum = 2, Maximum = 3 }

    public class PhysicMaterial : Object
    {
        public PhysicMaterial() { }
        public PhysicMaterial(string name) { this.name = name; }
        public float bounciness { get; set; }
        public float dynamicFriction { get; set; } = 0.6f;
        public PhysicMaterialCombine bounceCombine { get; set; }
        public PhysicMaterialCombine frictionCombine { get; set; }
    }

    public struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Transform transform
        {
            get
            {
                Rigidbody rb = rigidbody;
                if (rb != null) return rb.transform;
                return m_Collider != null ? m_Collider.transform : null;
            }
        }
    }

    public struct ContactPoint
    {
        internal Vector3 m_Point, m_Normal;
        internal Collider m_This, m_Other;
        internal float m_Separation;
        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
    }

    public class Collision
    {
        internal Collider m_Collider;
        internal Rigidbody m_Rigidbody;
        internal Vector3 m_RelativeVelocity;
        internal ContactPoint[] m_Contacts = new ContactPoint[0];
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Rigidbody;
        public Transform transform => m_Rigidbody != null ? m_Rigidbody.transform : m_Collider?.transform;
        public GameObject gameObject => m_Rigidbody != null ? m_Rigidbody.gameObject : m_Collider?.gameObject;
        public Vector3 relativeVelocity => m_RelativeVelocity;
        public ContactPoint[] contacts => m_Contacts;
    }

    // World-space shape of a collider: a sphere or an oriented box.
    internal struct Shape
    {
        public bool box;
        public Vector3 c;
        public float r;
        public Vector3 a0, a1, a2;
        public Vector3 he;
        public Vector3 min, max;

        public Vector3 Axis(int i) => i == 0 ? a0 : i == 1 ? a1 : a2;
        public float He(int i) => i == 0 ? he.x : i == 1 ? he.y : he.z;

        public void ComputeBounds()
        {
            Vector3 e;
            if (!box) e = new Vector3(r, r, r);
            else e = new Vector3(
                Math.Abs(a0.x) * he.x + Math.Abs(a1.x) * he.y + Math.Abs(a2.x) * he.z,
                Math.Abs(a0.y) * he.x + Math.Abs(a1.y) * he.y + Math.Abs(a2.y) * he.z,
                Math.Abs(a0.z) * he.x + Math.Abs(a1.z) * he.y + Math.Abs(a2.z) * he.z);
            min = c - e; max = c + e;
        }

        public static Shape Box(Vector3 c, Quaternion rot, Vector3 he)
        {
            var s = new Shape { box = true, c = c, a0 = rot * Vector3.right, a1 = rot * Vector3.up, a2 = rot * Vector3.forward, he = he };
            s.ComputeBounds();
            return s;
        }

        public static Shape Sphere(Vector3 c, float r)
        {
            var s = new Shape { box = false, c = c, r = r };
            s.ComputeBounds();
            return s;
        }

        public Vector3 ClosestPoint(Vector3 p)
        {
            if (!box)
            {
                Vector3 d = p - c;
                float m = d.magnitude;
                return m <= r ? p : c + d * (r / m);
            }
            Vector3 q = c, v = p - c;
            for (int i = 0; i < 3; i++)
            {
                Vector3 ax = Axis(i);
                float h = He(i);
                float t = Vector3.Dot(v, ax);
                if (t > h) t = h; else if (t < -h) t = -h;
                q += ax * t;
            }
            return q;
        }

        public void Shift(Vector3 d) { c += d; min += d; max += d; }
    }

    public abstract class Collider : Component
    {
        bool enabledRaw = true;
        public bool enabled { get => enabledRaw; set => enabledRaw = value; }
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        /// <summary>
        /// The getter hands back sharedMaterial itself and builds a new material only when none is
        /// set. Unity differs: reading material gives this collider its own copy of a shared
        /// material. In this stub, changing the returned material changes every collider that
        /// shares it.
        /// </summary>
        public PhysicMaterial material
        {
            get
            {
                if (sharedMaterial == null) sharedMaterial = new PhysicMaterial("Default (Instance)");
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parentRaw)
                    foreach (var c in t.gameObject.components)
                        if (c is Rigidbody rb && !rb.destroyed) return rb;
                return null;
            }
        }

        internal abstract Shape GetShape();

        public Bounds bounds
        {
            get
            {
                if (!enabledRaw || go == null || !go.activeInHierarchy) return new Bounds(Vector3.zero, Vector3.zero);
                Shape s = GetShape();
                return new Bounds((s.min + s.max) * 0.5f, s.max - s.min);
            }
        }

        public Vector3 ClosestPoint(Vector3 position) => GetShape().ClosestPoint(position);

        internal override void OnAddedInternal() => Physics.colliders.Add(this);
        internal override void OnRemovedInternal() => Physics.colliders.Remove(this);
        internal void OnCloned() { }

        internal static float MaxAbs(Vector3 v) => Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
        internal override Shape GetShape()
        {
            Transform t = transform;
            return Shape.Box(t.TransformPoint(center), t.rotation, Abs(Vector3.Scale(size, t.lossyScale)) * 0.5f);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        internal override Shape GetShape()
        {
            Transform t = transform;
            return Shape.Sphere(t.TransformPoint(center), Math.Abs(radius) * MaxAbs(t.lossyScale));
        }
    }

    // Treated as an oriented box around the capsule.
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Shape GetShape()
        {
            Transform t = transform;
            float h = Math.Max(height * 0.5f, radius);
            Vector3 local = direction == 0 ? new Vector3(h, radius, radius) : direction == 2 ? new Vector3(radius, radius, h) : new Vector3(radius, h, radius);
            return Shape.Box(t.TransformPoint(center), t.rotation, Abs(Vector3.Scale(local, t.lossyScale)));
        }
    }

    // Treated as an oriented box of its mesh's bounds (unit box when no mesh).

    public class Rigidbody : Component
    {
        internal Vector3 v, w;
        /// <summary>
        /// Only the setters, AddForce, AddTorque, WakeUp and springs write this flag, and they all
        /// clear it. Nothing in this stub puts a body to sleep, unlike Unity, which sleeps bodies
        /// that have come to rest.
        /// </summary>
        internal bool sleeping;
        internal Vector3 shift;
        float massRaw = 1f;

        public Vector3 velocity { get => v; set { v = value; sleeping = false; } }
        public Vector3 angularVelocity { get => w; set { w = value; sleeping = false; } }
        public float mass { get => massRaw; set => massRaw = Math.Max(1e-7f, value); }
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        /// <summary>
        /// Both modes are stored and nothing in this stub reads them. SweepLimit clamps every
        /// simulated move whatever the mode. Unity interpolates only when asked and runs continuous
        /// detection only in the Continuous modes.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        /// <summary>
        /// Stays at zero in local space unless assigned, unlike Unity, which computes the center of
        /// mass from the attached colliders.
        /// </summary>
        public Vector3 centerOfMass { get; set; } = Vector3.zero;

        public bool freezeRotation
        {
            get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation;
            set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation;
        }

        /// <summary>
        /// The setter moves the transform at once. In Unity, setting Rigidbody.position moves the
        /// body and the transform follows only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        static float StepDt => Frames.FrameSeconds * Time.timeScale;
        /// <summary>
        /// One scalar inertia of mass × 0.1 serves every axis, so a torque gives the same spin
        /// about any axis. Unity uses an inertia tensor computed from the collider shapes.
        /// </summary>
        float Inertia => mass * 0.1f;

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            sleeping = false;
            switch (mode)
            {
                // Force and Acceleration change the velocity right away, scaled by StepDt. Unity
                // accumulates forces and applies them at the next simulation step, so a velocity
                // read just after AddForce is unchanged there. For mass 2 and StepDt 0.02, a Force
                // of 10 adds 0.1 here.
                case ForceMode.Force: v += force * (StepDt / mass); break;
                case ForceMode.Acceleration: v += force * StepDt; break;
                case ForceMode.Impulse: v += force / mass; break;
                case ForceMode.VelocityChange: v += force; break;
            }
        }

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (isKinematic) return;
            sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: w += torque * (StepDt / Inertia); break;
                case ForceMode.Acceleration: w += torque * StepDt; break;
                case ForceMode.Impulse: w += torque / Inertia; break;
                case ForceMode.VelocityChange: w += torque; break;
            }
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        public void WakeUp() => sleeping = false;

        internal bool Simulated => !destroyed && !isKinematic && go != null && go.IsLive;
        internal override void OnAddedInternal() => Physics.bodies.Add(this);
        internal override void OnRemovedInternal() => Physics.bodies.Remove(this);
        internal void OnCloned() { shift = Vector3.zero; }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; } = Vector3.zero;
        public Vector3 connectedAnchor { get; set; } = Vector3.zero;
        public Vector3 axis { get; set; } = Vector3.right;
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
        public Vector3 currentForce { get; internal set; }
        internal bool anchorConfigured;

        internal override void OnAddedInternal() => Physics.joints.Add(this);
        internal override void OnRemovedInternal() => Physics.joints.Remove(this);
    }

    public class SpringJoint : Joint
    {
        public float spring { get; set; } = 10f;
        public float damper { get; set; } = 0.2f;
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        internal static readonly List<Joint> joints = new List<Joint>();
        static readonly bool[] ignoreLayers = new bool[32 * 32];
        static readonly HashSet<long> ignorePairs = new HashSet<long>();
        static HashSet<long> touching = new HashSet<long>();
        static HashSet<long> touchingNext = new HashSet<long>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static float bounceThreshold { get; set; } = 2f;

        static long PairKey(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            if (x > y) { int t = x; x = y; y = t; }
            return ((long)x << 32) | (uint)y;
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null) return;
            long k = PairKey(collider1, collider2);
            if (ignore) ignorePairs.Add(k); else ignorePairs.Remove(k);
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            collider1 != null && collider2 != null && ignorePairs.Contains(PairKey(collider1, collider2));

        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            if (layer1 < 0 || layer1 > 31 || layer2 < 0 || layer2 > 31) return false;
            // Nothing in this stub writes ignoreLayers, so this always returns false and
            // ResolveContacts never skips a pair by layer. Unity answers from the layer collision
            // matrix, which IgnoreLayerCollision and the project settings change.
            return ignoreLayers[layer1 * 32 + layer2];
        }

        // ---------------- queries ----------------
        static bool Eligible(Collider c, int mask, QueryTriggerInteraction q)
        {
            if (c.destroyed || !c.enabled || c.go == null) return false;
            if (((1 << c.go.layer) & mask) == 0) return false;
            if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers))) return false;
            return c.go.IsLive;
        }

        static Collider[] Snapshot() => colliders.ToArray();

        // Ray (inflated by `inflate` for sphere sweeps) against a shape; origin inside -> no hit.
        internal static bool RayShape(ref Shape s, Vector3 o, Vector3 d, float maxDist, float inflate, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            if (!s.box)
            {
                float R = s.r + inflate;
                Vector3 oc = o - s.c;
                float b = Vector3.Dot(oc, d);
                float cc = Vector3.Dot(oc, oc) - R * R;
                if (cc <= 0f) return false;
                float disc = b * b - cc;
                if (disc < 0f) return false;
                t = -b - (float)Math.Sqrt(disc);
                if (t < 0f || t > maxDist) return false;
                n = (o + d * t - s.c).normalized;
                return true;
            }
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1; float sign = 1f;
            Vector3 rel = o - s.c;
            for (int i = 0; i < 3; i++)
            {
                Vector3 ax = s.Axis(i);
                float h = s.He(i) + inflate;
                float lo = Vector3.Dot(rel, ax), ld = Vector3.Dot(d, ax);
                if (Math.Abs(ld) < 1e-9f)
                {
                    if (lo > h || lo < -h) return false;
                    continue;
                }
                float t1 = (-h - lo) / ld, t2 = (h - lo) / ld;
                float sg = -1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; sg = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = sg; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f || tmin > maxDist) return false;
            t = tmin;
            n = s.Axis(axis) * sign;
            return true;
        }

        static bool Overlaps(ref Shape s, ref Shape q) => Contact(ref q, ref s, 0f, out _, out _, out _);

        static List<RaycastHit> CastAll(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask, QueryTriggerInteraction q, bool reportInitial)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-12f) return hits;
            Vector3 d = direction / len;
            // An infinite or very long cast is cut to 1e7 units, unlike Unity, which casts without
            // limit for PositiveInfinity.
            if (float.IsInfinity(maxDistance) || maxDistance > 1e7f) maxDistance = 1e7f;
            Vector3 end = origin + d * maxDistance;
            Vector3 smin = Vector3.Min(origin, end) - new Vector3(radius, radius, radius);
            Vector3 smax = Vector3.Max(origin, end) + new Vector3(radius, radius, radius);
            foreach (var c in Snapshot())
            {
                if (!Eligible(c, mask, q)) continue;
                Shape s = c.GetShape();
                if (s.max.x < smin.x || s.min.x > smax.x || s.max.y < smin.y || s.min.y > smax.y || s.max.z < smin.z || s.min.z > smax.z) continue;
                if (RayShape(ref s, origin, d, maxDistance, radius, out float t, out Vector3 n))
                {
                    Vector3 p = radius > 0f ? s.ClosestPoint(origin + d * t) : origin + d * t;
                    hits.Add(new RaycastHit { m_Point = p, m_Normal = n, m_Distance = t, m_Collider = c });
                }
                else if (reportInitial && radius > 0f)
                {
                    Shape probe = Shape.Sphere(origin, radius);
                    if (Overlaps(ref s, ref probe))
                        hits.Add(new RaycastHit { m_Point = Vector3.zero, m_Normal = -d, m_Distance = 0f, m_Collider = c });
                }
            }
            // Results come back sorted nearest first, which RaycastAll passes on. Unity leaves the
            // order of RaycastAll results undefined.
            hits.Sort((a, b) => a.m_Distance.CompareTo(b.m_Distance));
            return hits;
        }

        static bool CastFirst(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask, QueryTriggerInteraction q, out RaycastHit hit)
        {
            var hits = CastAll(origin, direction, radius, maxDistance, mask, q, false);
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastFirst(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastFirst(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, direction, 0f, maxDistance, layermask, queryTriggerInteraction, false).ToArray();

        static List<Collider> OverlapShape(Shape probe, int mask, QueryTriggerInteraction q)
        {
            var l = new List<Collider>();
            foreach (var c in Snapshot())
            {
                if (!Eligible(c, mask, q)) continue;
                Shape s = c.GetShape();
                if (s.max.x < probe.min.x || s.min.x > probe.max.x || s.max.y < probe.min.y || s.min.y > probe.max.y || s.max.z < probe.min.z || s.min.z > probe.max.z) continue;
                if (Overlaps(ref s, ref probe)) l.Add(c);
            }
            return l;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapShape(Shape.Sphere(position, radius), layerMask, queryTriggerInteraction).ToArray();
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapShape(Shape.Box(center, FixRot(orientation), Collider.Abs(halfExtents)), layerMask, queryTriggerInteraction).ToArray();
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapShape(Shape.Sphere(position, radius), layerMask, queryTriggerInteraction).Count > 0;

        static Quaternion FixRot(Quaternion q) => q.x == 0f && q.y == 0f && q.z == 0f && q.w == 0f ? Quaternion.identity : q;

        // ---------------- narrow phase ----------------
        // Contact between a and b: n points from b toward a; depth > 0 when overlapping (down to -margin counts as touching).
        internal static bool Contact(ref Shape a, ref Shape b, float margin, out Vector3 n, out float depth, out Vector3 point)
        {
            n = Vector3.up; depth = 0f; point = a.c;
            if (!a.box && !b.box)
            {
                Vector3 d = a.c - b.c;
                float dist = d.magnitude;
                depth = a.r + b.r - dist;
                if (depth < -margin) return false;
                n = dist > 1e-6f ? d / dist : Vector3.up;
                point = b.c + n * b.r;
                return true;
            }
            if (!a.box && b.box) return SphereBox(ref a, ref b, margin, out n, out depth, out point);
            if (a.box && !b.box)
            {
                bool r = SphereBox(ref b, ref a, margin, out n, out depth, out point);
                n = -n;
                return r;
            }
            return BoxBox(ref a, ref b, margin, out n, out depth, out point);
        }

        static bool SphereBox(ref Shape s, ref Shape b, float margin, out Vector3 n, out float depth, out Vector3 point)
        {
            Vector3 q = b.ClosestPoint(s.c);
            Vector3 d = s.c - q;
            float dist = d.magnitude;
            if (dist > 1e-6f)
            {
                depth = s.r - dist;
                n = d / dist; point = q;
                return depth >= -margin;
            }
            // Center inside the box: leave through the nearest face.
            Vector3 rel = s.c - b.c;
            float best = float.MaxValue; n = Vector3.up;
            for (int i = 0; i < 3; i++)
            {
                Vector3 ax = b.Axis(i);
                float l = Vector3.Dot(rel, ax);
                float pen = b.He(i) - Math.Abs(l);
                if (pen < best) { best = pen; n = l >= 0f ? ax : -ax; }
            }
            depth = s.r + best;
            point = s.c + n * best;
            return true;
        }

        static bool BoxBox(ref Shape a, ref Shape b, float margin, out Vector3 n, out float depth, out Vector3 point)
        {
            Vector3 T = a.c - b.c;
            float best = float.MaxValue, bestRaw = 0f, bestRa = 0f;
            Vector3 bestAxis = Vector3.up;
            for (int k = 0; k < 15; k++)
            {
                Vector3 L;
                bool edge = k >= 6;
                if (k < 3) L = a.Axis(k);
                else if (k < 6) L = b.Axis(k - 3);
                else
                {
                    L = Vector3.Cross(a.Axis((k - 6) / 3), b.Axis((k - 6) % 3));
                    float m = L.magnitude;
                    if (m < 1e-4f) continue;
                    L /= m;
                }
                float ra = Math.Abs(Vector3.Dot(a.a0, L)) * a.he.x + Math.Abs(Vector3.Dot(a.a1, L)) * a.he.y + Math.Abs(Vector3.Dot(a.a2, L)) * a.he.z;
                float rb = Math.Abs(Vector3.Dot(b.a0, L)) * b.he.x + Math.Abs(Vector3.Dot(b.a1, L)) * b.he.y + Math.Abs(Vector3.Dot(b.a2, L)) * b.he.z;
                float dist = Vector3.Dot(T, L);
                float overlap = ra + rb - Math.Abs(dist);
                if (overlap < -margin) { n = Vector3.up; depth = overlap; point = a.c; return false; }
                float score = edge ? overlap * 1.05f + 1e-3f : overlap;
                if (score < best)
                {
                    best = score; bestRaw = overlap; bestRa = ra;
                    bestAxis = dist >= 0f ? L : -L;
                }
            }
            n = bestAxis; depth = bestRaw;
            point = a.c - n * (bestRa - depth * 0.5f);
            point = b.ClosestPoint(point);
            return true;
        }

        // ---------------- simulation ----------------
        sealed class Entry
        {
            public Collider col;
            public Shape shape;
            public Rigidbody rb;
            public bool dynamic;
            public Transform root;
            public int layer;
            public PhysicMaterial mat;
        }

        struct PendingEvent { public Collider self, other; public Rigidbody selfRb, otherRb; public Vector3 relVel, point, normal; public float depth; }

        // Steps the world by `step` seconds (Frames.Step calls it after FixedUpdate).
        public static void Simulate(float step)
        {
            float dt = step;
            ApplySprings(dt);
            own.Clear();
            foreach (var c in colliders)
            {
                if (c.destroyed || !c.enabled || c.isTrigger || c.go == null) continue;
                Rigidbody rb = c.attachedRigidbody;
                if (rb == null || !rb.Simulated) continue;
                if (!own.TryGetValue(rb, out var l)) own[rb] = l = new List<Collider>();
                l.Add(c);
            }
            foreach (var rb in bodies.ToArray())
            {
                if (!rb.Simulated || rb.sleeping) continue;
                Integrate(rb, dt);
            }
            ResolveContacts();
        }

        static void Integrate(Rigidbody rb, float dt)
        {
            if (dt <= 0f) return;
            Vector3 v = rb.v, w = rb.w;
            if (rb.useGravity) v += gravity * dt;
            if (rb.drag > 0f) v *= 1f / (1f + rb.drag * dt);
            if (rb.angularDrag > 0f) w *= 1f / (1f + rb.angularDrag * dt);
            float wm = w.magnitude;
            if (wm > rb.maxAngularVelocity && wm > 0f) { w *= rb.maxAngularVelocity / wm; wm = rb.maxAngularVelocity; }
            var cons = rb.constraints;
            if ((cons & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((cons & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((cons & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            if ((cons & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
            if ((cons & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
            if ((cons & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
            rb.v = v; rb.w = w;
            Transform t = rb.transform;
            Vector3 move = v * dt;
            if (move.sqrMagnitude > 0f)
            {
                move = SweepLimit(rb, move);
                t.position = t.position + move;
            }
            wm = w.magnitude;
            if (wm > 1e-6f) t.rotation = Quaternion.AngleAxis(wm * dt * Mathf.Rad2Deg, w / wm) * t.rotation;
        }

        // Keeps fast bodies from passing through thin static/kinematic colliders: clamp the move to the first hit.
        static readonly Dictionary<Rigidbody, List<Collider>> own = new Dictionary<Rigidbody, List<Collider>>(ReferenceEqualityComparer.Instance);

        static Vector3 SweepLimit(Rigidbody rb, Vector3 move)
        {
            float len = move.magnitude;
            Vector3 dir = move / len;
            float allowed = len;
            bool any = false;
            Vector3 hitN = Vector3.zero;
            if (!own.TryGetValue(rb, out var mine)) return move;
            foreach (var c in mine)
            {
                if (c.destroyed || !c.go.IsLive) continue;
                Shape s = c.GetShape();
                Vector3 e = (s.max - s.min) * 0.5f;
                float radius = Math.Min(e.x, Math.Min(e.y, e.z));
                if (len < radius * 0.5f) continue;
                foreach (var o in colliders)
                {
                    if (o == c || o.destroyed || !o.enabled || o.isTrigger || o.go == null) continue;
                    Rigidbody orb = o.attachedRigidbody;
                    if (orb != null && !orb.isKinematic) continue;
                    if (orb == rb || !o.go.IsLive) continue;
                    if (orb != null && o.transform.root == c.transform.root) continue;
                    if (GetIgnoreLayerCollision(c.go.layer, o.go.layer) || ignorePairs.Contains(PairKey(c, o))) continue;
                    Shape os = o.GetShape();
                    if (RayShape(ref os, s.c, dir, allowed, radius, out float t, out Vector3 hn))
                    {
                        allowed = Math.Max(0f, t - 0.001f);
                        hitN = hn;
                        any = true;
                    }
                }
            }
            if (!any) return move;
            // The rest of the move slides along the surface met, as a body pushed along a wall does.
            Vector3 rest = move - dir * allowed;
            return dir * allowed + rest - hitN * Math.Min(0f, Vector3.Dot(rest, hitN));
        }

        static void ApplySprings(float dt)
        {
            if (dt <= 0f || joints.Count == 0) return;
            foreach (var j in joints.ToArray())
            {
                if (j.destroyed || j.go == null || !j.go.IsLive) continue;
                Rigidbody rb = j.GetComponent<Rigidbody>();
                if (rb == null) continue;
                Rigidbody cb = j.connectedBody;
                if (cb is object && cb == null) continue;
                Vector3 pA = rb.transform.TransformPoint(j.anchor);
                if (j.autoConfigureConnectedAnchor && !j.anchorConfigured)
                {
                    j.connectedAnchor = cb != null ? cb.transform.InverseTransformPoint(pA) : pA;
                    j.anchorConfigured = true;
                }
                if (!(j is SpringJoint sj)) continue;
                Vector3 pB = cb != null ? cb.transform.TransformPoint(sj.connectedAnchor) : sj.connectedAnchor;
                Vector3 d = pB - pA;
                float dist = d.magnitude;
                float stretch;
                if (dist > sj.maxDistance) stretch = dist - sj.maxDistance;
                else if (dist < sj.minDistance) stretch = dist - sj.minDistance;
                else { j.currentForce = Vector3.zero; continue; }
                if (dist < 1e-6f) continue;
                Vector3 dir = d / dist;
                Vector3 relV = (cb != null ? cb.v : Vector3.zero) - rb.v;
                float f = sj.spring * stretch + sj.damper * Vector3.Dot(relV, dir);
                j.currentForce = dir * f;
                if (Math.Abs(f) > j.breakForce)
                {
                    foreach (var c in j.go.components.ToArray())
                        if (c is MonoBehaviour mb && !mb.destroyed) Messages.CallByName(mb, "OnJointBreak", Math.Abs(f));
                    Object.Destroy(j);
                    continue;
                }
                float wa = rb.Simulated ? 1f / rb.mass : 0f;
                float wb = cb != null && cb.Simulated ? 1f / cb.mass : 0f;
                if (wa + wb <= 0f) continue;
                float dv = f * dt * (wa + wb);
                float cap = Math.Abs(stretch) / dt * 0.5f;
                if (Math.Abs(dv) > cap) { f *= cap / Math.Abs(dv); }
                if (wa > 0f) { rb.v += dir * (f * dt * wa); rb.sleeping = false; }
                if (wb > 0f) { cb.v -= dir * (f * dt * wb); cb.sleeping = false; }
            }
        }

        static float Combine(float a, float b, PhysicMaterialCombine ca, PhysicMaterialCombine cb)
        {
            // The mode with the larger enum value wins, so Minimum (2) overrides Multiply (1).
            // Unity ranks them Average < Minimum < Multiply < Maximum, so Multiply wins over
            // Minimum there.
            var m = (PhysicMaterialCombine)Math.Max((int)ca, (int)cb);
            switch (m)
            {
                case PhysicMaterialCombine.Multiply: return a * b;
                case PhysicMaterialCombine.Minimum: return Math.Min(a, b);
                case PhysicMaterialCombine.Maximum: return Math.Max(a, b);
                default: return (a + b) * 0.5f;
            }
        }

        /// <summary>
        /// Separation and impulses change only linear velocity. Contacts never add spin, unlike
        /// Unity, where off-center contacts also change angular velocity. Friction uses
        /// dynamicFriction alone, with no static friction.
        /// </summary>
        static void ResolveContacts()
        {
            var list = new List<Entry>();
            foreach (var c in colliders)
            {
                if (c.destroyed || !c.enabled || c.isTrigger || c.go == null || !c.go.IsLive) continue;
                Rigidbody rb = c.attachedRigidbody;
                var e = new Entry { col = c, shape = c.GetShape(), rb = rb, dynamic = rb != null && rb.Simulated && rb.detectCollisions, root = c.transform.root, layer = c.go.layer, mat = c.sharedMaterial };
                if (rb != null && !rb.detectCollisions) continue;
                if (rb != null) rb.shift = Vector3.zero;
                list.Add(e);
            }
            HashSet<long> jointPairs = null;
            foreach (var j in joints)
            {
                if (j.destroyed || j.enableCollision || j.connectedBody == null) continue;
                Rigidbody rb = j.GetComponent<Rigidbody>();
                if (rb == null) continue;
                jointPairs ??= new HashSet<long>();
                jointPairs.Add(BodyKey(rb, j.connectedBody));
            }
            touchingNext.Clear();
            var events = new List<PendingEvent>();
            int n = list.Count;
            for (int i = 0; i < n; i++)
            {
                Entry a = list[i];
                for (int k = i + 1; k < n; k++)
                {
                    Entry b = list[k];
                    if (!a.dynamic && !b.dynamic) continue;
                    if (a.rb != null && ReferenceEquals(a.rb, b.rb)) continue;
                    if (a.rb != null && b.rb != null && ReferenceEquals(a.root, b.root)) continue;
                    Shape sa = a.shape, sb = b.shape;
                    if (a.rb != null) sa.Shift(a.rb.shift);
                    if (b.rb != null) sb.Shift(b.rb.shift);
                    const float margin = 0.01f;
                    if (sa.max.x + margin < sb.min.x || sb.max.x + margin < sa.min.x || sa.max.y + margin < sb.min.y || sb.max.y + margin < sa.min.y || sa.max.z + margin < sb.min.z || sb.max.z + margin < sa.min.z) continue;
                    if (ignoreLayers[a.layer * 32 + b.layer]) continue;
                    long key = PairKey(a.col, b.col);
                    if (ignorePairs.Count > 0 && ignorePairs.Contains(key)) continue;
                    if (jointPairs != null && a.rb != null && b.rb != null && jointPairs.Contains(BodyKey(a.rb, b.rb))) continue;
                    if (!Contact(ref sa, ref sb, margin, out Vector3 nrm, out float depth, out Vector3 point)) continue;
                    touchingNext.Add(key);
                    Vector3 va = a.rb != null ? a.rb.v : Vector3.zero, vb = b.rb != null ? b.rb.v : Vector3.zero;
                    if (!touching.Contains(key))
                        events.Add(new PendingEvent { self = a.col, other = b.col, selfRb = a.rb, otherRb = b.rb, relVel = va - vb, point = point, normal = nrm, depth = depth });
                    float wa = a.dynamic ? 1f / a.rb.mass : 0f, wb = b.dynamic ? 1f / b.rb.mass : 0f;
                    if (wa + wb <= 0f) continue;
                    if (depth > 0f)
                    {
                        Vector3 corr = nrm * (depth / (wa + wb));
                        if (wa > 0f) Push(a.rb, corr * wa);
                        if (wb > 0f) Push(b.rb, -corr * wb);
                    }
                    float vn = Vector3.Dot(va - vb, nrm);
                    if (vn < 0f)
                    {
                        float ba = a.mat != null ? a.mat.bounciness : 0f, bb = b.mat != null ? b.mat.bounciness : 0f;
                        float e = Combine(ba, bb, a.mat != null ? a.mat.bounceCombine : 0, b.mat != null ? b.mat.bounceCombine : 0);
                        if (-vn < bounceThreshold) e = 0f;
                        float jn = -(1f + e) * vn / (wa + wb);
                        Vector3 vt = (va - vb) - nrm * vn;
                        float vtm = vt.magnitude;
                        Vector3 imp = nrm * jn;
                        if (vtm > 1e-6f)
                        {
                            float fa = a.mat != null ? a.mat.dynamicFriction : 0.6f, fb = b.mat != null ? b.mat.dynamicFriction : 0.6f;
                            float mu = Combine(fa, fb, a.mat != null ? a.mat.frictionCombine : 0, b.mat != null ? b.mat.frictionCombine : 0);
                            float jt = Math.Min(vtm / (wa + wb), mu * jn);
                            imp -= vt / vtm * jt;
                        }
                        if (wa > 0f) a.rb.v += imp * wa;
                        if (wb > 0f) b.rb.v -= imp * wb;
                    }
                }
            }
            var swap = touching; touching = touchingNext; touchingNext = swap;
            foreach (var ev in events)
            {
                Send(ev.self, ev.selfRb, ev.other, ev.otherRb, -ev.relVel, ev.point, ev.normal, ev.depth);
                Send(ev.other, ev.otherRb, ev.self, ev.selfRb, ev.relVel, ev.point, -ev.normal, ev.depth);
            }
        }

        static long BodyKey(Rigidbody a, Rigidbody b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            if (x > y) { int t = x; x = y; y = t; }
            return ((long)x << 32) | (uint)y;
        }

        static void Push(Rigidbody rb, Vector3 d)
        {
            var cons = rb.constraints;
            if ((cons & RigidbodyConstraints.FreezePositionX) != 0) d.x = 0f;
            if ((cons & RigidbodyConstraints.FreezePositionY) != 0) d.y = 0f;
            if ((cons & RigidbodyConstraints.FreezePositionZ) != 0) d.z = 0f;
            Transform t = rb.transform;
            t.position = t.position + d;
            rb.shift += d;
        }

        static void Send(Collider self, Rigidbody selfRb, Collider other, Rigidbody otherRb, Vector3 relVel, Vector3 point, Vector3 normal, float depth)
        {
            if (self.destroyed || self.go == null || !self.go.IsLive) return;
            // Each collision carries a single contact point, unlike Unity, which may report
            // several points for one touching pair.
            var col = new Collision
            {
                m_Collider = other, m_Rigidbody = otherRb, m_RelativeVelocity = relVel,
                m_Contacts = new[] { new ContactPoint { m_Point = point, m_Normal = normal, m_This = self, m_Other = other, m_Separation = -depth } },
            };
            Deliver(self.go, col);
            if (selfRb != null && selfRb.go != self.go) Deliver(selfRb.go, col);
        }

        /// <summary>
        /// Only OnCollisionEnter is sent, once when a pair starts touching, and colliders with
        /// isTrigger are left out of ResolveContacts. Unity also sends OnCollisionStay,
        /// OnCollisionExit and the OnTrigger messages.
        /// </summary>
        static void Deliver(GameObject g, Collision col)
        {
            if (g == null || !g.IsLive) return;
            foreach (var c in g.components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                var info = Messages.For(mb.GetType());
                if (info.OnCollisionEnter == null) continue;
                if (info.collisionHasArg) Messages.Call(mb, info.OnCollisionEnter, col, true);
                else Messages.Call(mb, info.OnCollisionEnter);
            }
        }
    }
}
