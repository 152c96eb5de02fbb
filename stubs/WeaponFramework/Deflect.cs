// Small working replacement for WeaponFramework's Deflect (a weapon face that turns shots back while active), written from its callers.
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WeaponFramework
{
    /// <summary>
    /// Registered faces. Each physics step, while a face's active() holds, every WF Projectile and
    /// game bullet about to touch it (this step's move reaches its collider's bounds) and not already
    /// owned by owner() is sent toward aimFrom(contact) (normalised; null reflects it off the face)
    /// and handed to owner(); onDeflect(contact) runs for the effects. A face whose collider is
    /// destroyed is dropped.
    /// </summary>
    public static class Deflect
    {
        private sealed class Entry
        {
            public Collider Face;
            public Func<bool> Active;
            public Func<Controller> Owner;
            public Action<Vector3> OnDeflect;
            public Func<Vector3, Vector3?> AimFrom;
        }

        private static readonly List<Entry> entries = new List<Entry>();
        private static DeflectRunner runner;
        private static AccessTools.FieldRef<RayCastForward, Vector3> lastPosition;
        private static bool lastPositionTried;

        public static void Add(Collider face, Func<bool> active, Func<Controller> owner, Action<Vector3> onDeflect,
            Func<Vector3, Vector3?> aimFrom)
        {
            if (face == null) return;
            entries.Add(new Entry { Face = face, Active = active, Owner = owner, OnDeflect = onDeflect, AimFrom = aimFrom });
            if (runner == null)
            {
                var go = new GameObject("WF Deflect");
                Object.DontDestroyOnLoad(go);
                runner = go.AddComponent<DeflectRunner>();
            }
        }

        internal static void Run()
        {
            entries.RemoveAll(e => e.Face == null);
            if (entries.Count == 0) return;
            Projectile[] shots = null;
            RayCastForward[] bullets = null;
            float dt = Time.fixedDeltaTime;
            foreach (Entry e in entries.ToArray())
            {
                if (e.Face == null || !e.Face.gameObject.activeInHierarchy) continue;
                bool on;
                try { on = e.Active == null || e.Active(); } catch (Exception) { on = false; }
                if (!on) continue;
                Controller by = null;
                try { by = e.Owner != null ? e.Owner() : null; } catch (Exception) { }
                Bounds box = e.Face.bounds;
                box.Expand(0.1f);

                if (shots == null) shots = Object.FindObjectsOfType<Projectile>();
                foreach (Projectile p in shots)
                {
                    if (p == null || p.Dead || p.Stuck || p.Owner == by) continue;
                    Vector3 a = p.transform.position, b = a + p.Velocity * dt;
                    float t; Vector3 contact;
                    if (Players.SegmentToBox(a, b, box, out t, out contact) > p.Radius) continue;
                    Vector3 dir = Aim(e, contact, p.Velocity, box);
                    p.transform.position = Vector3.Lerp(a, b, t);
                    p.Redirect(by, dir);
                    Report(e, contact);
                }

                if (bullets == null) bullets = Object.FindObjectsOfType<RayCastForward>();
                foreach (RayCastForward r in bullets)
                {
                    if (r == null) continue;
                    ProjectileCollision[] pcs = r.GetComponentsInChildren<ProjectileCollision>();
                    if (pcs.Length > 0 && pcs[0].owner == by) continue;
                    Vector3 fwd = r.transform.forward;
                    Vector3 a = r.transform.position, b = a + fwd * Mathf.Abs(r.speed) * dt;
                    float t; Vector3 contact;
                    if (Players.SegmentToBox(a, b, box, out t, out contact) > 0.1f) continue;
                    Vector3 dir = Aim(e, contact, fwd, box);
                    Vector3 at = Vector3.Lerp(a, b, t);
                    r.transform.position = at;
                    r.transform.rotation = Quaternion.LookRotation(dir);
                    SetLastPosition(r, at);
                    foreach (ProjectileCollision pc in pcs) pc.owner = by;
                    Report(e, contact);
                }
            }
        }

        private static Vector3 Aim(Entry e, Vector3 contact, Vector3 velocity, Bounds box)
        {
            Vector3? want = null;
            try { want = e.AimFrom != null ? e.AimFrom(contact) : null; } catch (Exception) { }
            if (want.HasValue && want.Value.sqrMagnitude > 1e-8f) return want.Value.normalized;
            // reflect off the face, its normal taken from the face's centre toward the shot
            Vector3 n = contact - box.center;
            n.x = 0f;
            if (n.sqrMagnitude < 1e-8f) n = -velocity;
            n = n.normalized;
            Vector3 v = velocity.sqrMagnitude > 1e-8f ? velocity.normalized : -n;
            Vector3 r = Vector3.Reflect(v, n);
            if (Vector3.Dot(r, n) <= 0f) r = -v;
            return r.normalized;
        }

        private static void Report(Entry e, Vector3 contact)
        {
            try { if (e.OnDeflect != null) e.OnDeflect(contact); } catch (Exception) { }
        }

        private static void SetLastPosition(RayCastForward r, Vector3 at)
        {
            if (!lastPositionTried)
            {
                lastPositionTried = true;
                try { lastPosition = AccessTools.FieldRefAccess<RayCastForward, Vector3>("lastPosition"); }
                catch (Exception) { lastPosition = null; }
            }
            if (lastPosition != null) lastPosition(r) = at;
        }
    }

    internal sealed class DeflectRunner : MonoBehaviour
    {
        private void FixedUpdate() { Deflect.Run(); }
    }
}
