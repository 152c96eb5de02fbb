using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // Characters and loose bodies that reach into a portal are drawn again at
    // its partner. The part of them that lies past the portal's plane is hidden
    // (meshes) or clipped (lines) while the cameras render. Off in network
    // matches.
    internal sealed class PortalGhosts : MonoBehaviour
    {
        /// <summary>
        /// Ghost lines pooled per source line and portal pair; the key packs both instance ids into
        /// one long.
        /// </summary>
        readonly Dictionary<long, LineRenderer> lines = new Dictionary<long, LineRenderer>();
        /// <summary>
        /// Keys drawn this frame; any pooled line not in here is switched off at the end of
        /// LateUpdate.
        /// </summary>
        readonly HashSet<long> used = new HashSet<long>();
        readonly List<Vector3> pts = new List<Vector3>();
        readonly List<Renderer> rs = new List<Renderer>();
        /// <summary>
        /// Filled in LateUpdate and consumed by the first camera's PreCull; both clear it, so masks
        /// never outlive a frame.
        /// </summary>
        readonly List<Mask> masks = new List<Mask>();
        readonly List<Renderer> hidden = new List<Renderer>();
        readonly List<LineRenderer> cut = new List<LineRenderer>();
        /// <summary>
        /// Full original positions of each clipped line, kept at the same index as its entry in
        /// cut.
        /// </summary>
        readonly List<Vector3[]> cutWas = new List<Vector3[]>();
        readonly List<Renderer> mrs = new List<Renderer>();

        struct Mask { public Transform Root; public Portal P; }

        /// <summary>
        /// Frame number of the last masking pass, so a second camera in the same frame does not
        /// mask again.
        /// </summary>
        int maskedFrame = -1;

        void OnEnable()
        {
            Camera.onPreCull += PreCull;
            StartCoroutine(EndOfFrames());
        }

        void OnDisable()
        {
            Camera.onPreCull -= PreCull;
            // Renderers hidden or clipped mid-frame must come back when the component goes off, or
            // they stay broken.
            Restore();
        }

        // Put hidden renderers and clipped lines back at the end of every frame.
        System.Collections.IEnumerator EndOfFrames()
        {
            // One instance reused for every frame.
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            while (true) { yield return wait; Restore(); }
        }

        // Masks once per frame, however many cameras render it.
        void PreCull(Camera cam)
        {
            // With several cameras the first one's pass holds for all; later cameras see the masks
            // already cleared.
            if (maskedFrame == Time.frameCount || masks.Count == 0) return;
            maskedFrame = Time.frameCount;
            try
            {
                foreach (Mask m in masks)
                {
                    if (m.Root == null || m.P == null) continue;
                    // Inactive children are skipped, matching what actually renders.
                    m.Root.GetComponentsInChildren(false, mrs);
                    foreach (Renderer r in mrs)
                    {
                        // Particle and trail renderers are neither hidden nor clipped.
                        if (r == null || !r.enabled || r is ParticleSystemRenderer || r is TrailRenderer) continue;
                        LineRenderer lr = r as LineRenderer;
                        if (lr != null) Clip(lr, m.P);
                        else if (r is MeshRenderer || r is SkinnedMeshRenderer)
                        {
                            // A mesh whose center sits past the plane is
                            // hidden whole for this frame.
                            if (!Through(r.bounds.center, m.P)) continue;
                            r.enabled = false;
                            hidden.Add(r);
                        }
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Portal mask: " + e.Message); }
            // Cleared even after an exception, so a broken mask is not retried against the same
            // camera frame.
            masks.Clear();
        }

        // Past the portal's plane, within its depth and its edges (+ a band).
        static bool Through(Vector3 w, Portal p)
        {
            // Works in the y-z plane: x is dropped, so depth along x never decides which side a
            // point lies on.
            Vector3 q = w - p.Centre, l = q; l.x = 0f;
            float s = Vector3.Dot(l, p.Normal), side = Vector3.Dot(l, p.Tangent);
            // Example: with Half 1, a point 1 unit behind the plane and 1.3 sideways counts; 1.5
            // sideways does not.
            return s < 0f && s > -3f && Mathf.Abs(side) < p.Half + 0.4f;
        }

        // Points of a clipped line that stay in front of the plane.
        readonly List<Vector3> front = new List<Vector3>();

        // Cut a line reaching through the portal to the part in front of the plane.
        void Clip(LineRenderer lr, Portal p)
        {
            int n = lr.positionCount;
            if (n < 2) return;
            // A fresh array each call, since it is stored in cutWas and must survive until
            // Restore.
            var raw = new Vector3[n];
            lr.GetPositions(raw);
            front.Clear();
            bool crossed = false;
            float prev = 0f;
            bool prevIn = false;
            for (int i = 0; i < n; i++)
            {
                Vector3 w = lr.useWorldSpace ? raw[i] : lr.transform.TransformPoint(raw[i]);
                Vector3 q = w - p.Centre; q.x = 0f;
                float s = Vector3.Dot(q, p.Normal);
                bool inn = Through(w, p);
                if (inn) crossed = true;
                // Fraction from the previous point to this one where the signed distance reaches
                // zero; 0 when both are equal, avoiding a division by zero.
                float t = Mathf.Abs(prev - s) > 1e-5f ? Mathf.Clamp01(prev / (prev - s)) : 0f;
                if (!inn)
                {
                    // A line that starts inside begins at the crossing point, not at the first
                    // outer point.
                    if (i > 0 && prevIn && front.Count == 0) front.Add(Vector3.Lerp(raw[i - 1], raw[i], t));
                    front.Add(raw[i]);
                }
                else if (i > 0 && !prevIn && front.Count > 0)
                {
                    front.Add(Vector3.Lerp(raw[i - 1], raw[i], t));
                    // Only the first front stretch is kept; once the line goes back in, the rest
                    // is dropped.
                    break;
                }
                prev = s;
                prevIn = inn;
            }
            // Lines that never reach inside are left untouched and are not recorded for restoring.
            if (!crossed) return;
            cut.Add(lr);
            cutWas.Add(raw);
            // Nothing left in front: the line is emptied for the frame and restored later from
            // cutWas.
            if (front.Count < 2) { lr.positionCount = 0; return; }
            lr.positionCount = front.Count;
            for (int i = 0; i < front.Count; i++) lr.SetPosition(i, front[i]);
        }

        void Restore()
        {
            for (int i = 0; i < hidden.Count; i++)
                if (hidden[i] != null) hidden[i].enabled = true;
            hidden.Clear();

            for (int i = 0; i < cut.Count; i++)
            {
                if (cut[i] == null) continue;
                // Restored from the saved array, since clipping may have changed the point count.
                cut[i].positionCount = cutWas[i].Length;
                cut[i].SetPositions(cutWas[i]);
            }
            cut.Clear(); cutWas.Clear();
        }

        void LateUpdate()
        {
            used.Clear();
            masks.Clear();
            // Ghosts run only locally with at least one portal pair; otherwise every pooled line
            // is switched off below.
            if (Portals.Open.Count >= 2 && !MatchmakingHandler.IsNetworkMatch)
            {
                List<Controller> alive = Players.Alive;
                foreach (Portal src in Portals.Open)
                {
                    if (src == null) continue;
                    Portal dst = src.Partner;
                    if (dst == null) continue;
                    // Moves a point to the source portal's centre as origin, turns it as the pair
                    // demands, then places it at the partner.
                    Matrix4x4 m = Matrix4x4.TRS(dst.Centre, Portals.Turn(src, dst), Vector3.one)
                                * Matrix4x4.TRS(-src.Centre, Quaternion.identity, Vector3.one);
                    foreach (Controller c in alive)
                    {
                        if (!PortalRunner.RootIn(c, src)) continue;
                        Ghost(c.transform, src, m);
                        masks.Add(new Mask { Root = c.transform, P = src });
                    }
                    // Loose rigidbodies in the portal get a ghost and a mask too.
                    foreach (Rigidbody rb in PortalRunner.LooseNow)
                    {
                        if (rb == null || !PortalRunner.RootIn(rb, src)) continue;
                        Ghost(rb.transform, src, m);
                        masks.Add(new Mask { Root = rb.transform, P = src });
                    }
                }
            }

            // Safety cap: past 300 pooled lines they are all destroyed and the pool starts over.
            if (lines.Count > 300)
            {
                foreach (LineRenderer lr in lines.Values)
                    if (lr != null) UnityEngine.Object.Destroy(lr.gameObject);
                lines.Clear();
                return;
            }
            foreach (KeyValuePair<long, LineRenderer> kv in lines)
                if (!used.Contains(kv.Key) && kv.Value != null && kv.Value.enabled)
                    kv.Value.enabled = false;
        }

        // A body rendered on the other side: each of its meshes drawn again
        // through the portal's transform, so its current pose carries through.
        void Ghost(Transform root, Portal p, Matrix4x4 m)
        {
            root.GetComponentsInChildren(false, rs);
            foreach (Renderer r in rs)
            {
                if (r == null || !r.enabled || r is ParticleSystemRenderer || r is TrailRenderer) continue;
                Bounds b = r.bounds;
                Vector3 d = b.center - p.Centre;
                d.x = 0f;
                float reach = p.Half + 3f;
                // Renderers whose bounds centre lies farther than Half + 3 from the portal in the
                // y-z plane are skipped.
                if (d.sqrMagnitude > reach * reach) continue;

                LineRenderer lr = r as LineRenderer;
                if (lr != null) { Line(lr, p, m); continue; }

                MeshRenderer mr = r as MeshRenderer;
                if (mr == null) continue;
                float side = Vector3.Dot(d, p.Tangent), dep = Vector3.Dot(d, p.Normal);
                // Meshes are ghosted only when behind the plane within 2.5 deep and inside the
                // edges plus 0.3.
                if (dep >= 0f || dep < -2.5f || Mathf.Abs(side) > p.Half + 0.3f) continue;
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                // Uses the mesh's current world matrix, so the pose drawn at the partner is this
                // frame's pose.
                Matrix4x4 t = m * mr.localToWorldMatrix;
                Material[] mats = mr.sharedMaterials;
                int subs = mf.sharedMesh.subMeshCount;
                // Draws only as many submeshes as there are both materials and submeshes.
                for (int i = 0; i < mats.Length && i < subs; i++)
                    if (mats[i] != null)
                        Graphics.DrawMesh(mf.sharedMesh, t, mats[i], mr.gameObject.layer, null, i);
            }
        }

        // The part of a line that lies inside the portal, cut where it crosses
        // the plane and drawn again at the partner by a pooled ghost line.
        void Line(LineRenderer lr, Portal p, Matrix4x4 m)
        {
            int n = lr.positionCount;
            if (n < 2) return;
            pts.Clear();
            Vector3 prev = Vector3.zero;
            float prevS = 0f;
            bool prevIn = false;
            for (int i = 0; i < n; i++)
            {
                Vector3 w = lr.useWorldSpace ? lr.GetPosition(i) : lr.transform.TransformPoint(lr.GetPosition(i));
                Vector3 q = w - p.Centre;
                q.x = 0f;
                float s = Vector3.Dot(q, p.Normal);
                float t = Vector3.Dot(q, p.Tangent);
                bool inn = s < 0f && s > -3f && Mathf.Abs(t) < p.Half + 0.4f;
                // At each change of side the crossing point is added, so the ghost ends exactly at
                // the plane.
                if (i > 0 && inn != prevIn)
                {
                    float f = Mathf.Abs(prevS - s) > 1e-5f ? Mathf.Clamp01(prevS / (prevS - s)) : 0f;
                    pts.Add(Vector3.Lerp(prev, w, f));
                }
                if (inn) pts.Add(w);
                prev = w; prevS = s; prevIn = inn;
            }
            if (pts.Count < 2) return;

            // Line id in the upper 32 bits, portal id in the lower; the cast to uint stops sign
            // extension from clobbering the upper half.
            long key = ((long)lr.GetInstanceID() << 32) ^ (uint)p.GetInstanceID();
            LineRenderer g;
            if (!lines.TryGetValue(key, out g) || g == null)
            {
                var go = new GameObject("Arsenal portal ghost");
                go.transform.SetParent(transform, false);
                go.layer = lr.gameObject.layer;
                g = go.AddComponent<LineRenderer>();
                // World space, since points are already moved to the partner portal.
                g.useWorldSpace = true;
                g.numCapVertices = lr.numCapVertices;
                g.numCornerVertices = lr.numCornerVertices;
                g.widthCurve = lr.widthCurve;
                g.widthMultiplier = lr.widthMultiplier;
                g.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                g.receiveShadows = false;
                g.sortingLayerID = lr.sortingLayerID;
                g.sortingOrder = lr.sortingOrder;
                lines[key] = g;
            }
            used.Add(key);
            g.enabled = true;
            // Material and colours are copied every frame, so changes on the source line carry
            // through.
            g.sharedMaterial = lr.sharedMaterial;
            g.startColor = lr.startColor; g.endColor = lr.endColor;
            g.positionCount = pts.Count;
            for (int i = 0; i < pts.Count; i++) g.SetPosition(i, m.MultiplyPoint3x4(pts[i]));
        }
    }

    // A character inside a portal may jump again once a short time has
    // passed since the last jump.
    [HarmonyPatch(typeof(Controller), "Jump")]
    internal static class PortalJump
    {
        static void Prefix(Controller __instance, ref bool force)
        {
            if (force || !PortalRunner.InPortal.Contains(__instance)) return;
            CharacterInformation info = __instance.GetComponent<CharacterInformation>();
            // Only when more than 0.3 seconds have passed since the last jump and sinceFallen is
            // above zero.
            if (info != null && info.sinceJumped > 0.3f && info.sinceFallen > 0f)
                force = true;
        }
    }

    // Ray bullets follow their ray through the portal instead of stopping at
    // the wall: keep the direction, move to the far portal, fly on. The
    // bullet is recorded as having passed a portal.
    [HarmonyPatch(typeof(RayCastForward), "FixedUpdate")]
    internal static class PortalBullets
    {
        // With ARSENAL_BENCH=1, every bullet and projectile that crosses a
        // portal is logged.
        internal static readonly bool Bench = Environment.GetEnvironmentVariable("ARSENAL_BENCH") == "1";
        static readonly AccessTools.FieldRef<RayCastForward, Vector3> LastPosition =
            AccessTools.FieldRefAccess<RayCastForward, Vector3>("lastPosition");

        static void Prefix(RayCastForward __instance)
        {
            if (Portals.Open.Count < 2) return;
            Transform t = __instance.transform;
            Vector3 dir = t.forward; dir.x = 0f;
            // Step length assumes a 60 Hz tick: at speed 100 the step is about 1.66 units.
            Vector3 move = 0.0166f * __instance.speed * dir.normalized;
            float u;
            Portal entered = Portals.Crossing(t.position, move, out u);
            if (entered == null) return;
            Portal exit = entered.Partner;
            Quaternion turn = Portals.Turn(entered, exit);
            // Placed 0.08 past the exit plane, so the next tick does not find the same crossing
            // again.
            Vector3 p = Portals.ExitPoint(entered, exit, u, 0.08f);
            t.position = p;
            t.rotation = Quaternion.LookRotation(turn * dir.normalized);
            // lastPosition is moved as well; otherwise the next ray would run from the entry point
            // across the gap.
            LastPosition(__instance) = p;
            PortalApi.ObjectPassed(__instance.gameObject);
            if (Bench) Plugin.Log.LogInfo("Portal: bullet through " + (entered.Orange ? "orange" : "blue"));
        }
    }

    // Thrown weapons and grenades, which fly on Projectile rather than on
    // their own Rigidbodies.
    [HarmonyPatch(typeof(Projectile), "FixedUpdate")]
    internal static class PortalProjectiles
    {
        static void Prefix(Projectile __instance)
        {
            if (Portals.Open.Count < 2
                || __instance is PortalShot || __instance.Dead || __instance.Stuck) return;
            Vector3 v = __instance.Velocity; v.x = 0f;
            Vector3 move = v * Time.fixedDeltaTime;
            if (move.sqrMagnitude > 1e-8f)
                move += move.normalized * __instance.Radius;   // whole body (radius measured from the centre), not just the nose
            float u;
            Portal entered = Portals.Crossing(__instance.transform.position, move, out u);
            if (entered == null) return;
            Portal exit = entered.Partner;
            Quaternion turn = Portals.Turn(entered, exit);
            // Pushed out at least 0.1, or radius plus 0.04 if that is larger, so the body comes
            // out fully clear of the exit plane.
            __instance.transform.position = Portals.ExitPoint(entered, exit, u, Mathf.Max(0.1f, __instance.Radius + 0.04f));
            // Velocity is turned to match the exit but keeps its x component, since only the y-z
            // part was used to detect the crossing.
            __instance.Velocity = turn * v;
            PortalApi.ObjectPassed(__instance.gameObject);
            if (PortalBullets.Bench) Plugin.Log.LogInfo("Portal: projectile " + __instance.GetType().Name + " through, speed " + v.magnitude.ToString("0.0"));
        }
    }

    internal static class PortalSounds
    {
        /// <summary>
        /// Lookups are cached by name, empty arrays included, so a missing sound is searched for
        /// only once.
        /// </summary>
        static readonly Dictionary<string, AudioClip[]> sets = new Dictionary<string, AudioClip[]>();

        // A private sound plus its _2 … _9 variants; one of them is picked at
        // random, or the fallback when there is none.
        public static AudioClip Pick(string name, AudioClip fallback)
        {
            AudioClip[] set;
            if (!sets.TryGetValue(name, out set))
            {
                var list = new List<AudioClip>();
                AudioClip first = Private.Sound(name, null);
                if (first != null)
                {
                    list.Add(first);
                    for (int i = 2; i <= 9; i++)
                    {
                        AudioClip c = Private.Sound(name + "_" + i, null);
                        // Variants must run without a gap: a missing _3 hides _4 and beyond.
                        if (c == null) break;
                        list.Add(c);
                    }
                }
                sets[name] = set = list.ToArray();
            }
            return set.Length == 0 ? fallback : set[UnityEngine.Random.Range(0, set.Length)];
        }

        public static bool HasPrivate(string name) { return Pick(name, null) != null; }

        static readonly Dictionary<object, float> lastPass = new Dictionary<object, float>();

        // One voice per thing that just changed sides — a player, a throwable
        // or a bullet — and only once per 0.45 seconds.
        public static void Pass(Controller voice, object who, float volume)
        {
            if (voice == null) return;
            float t;
            if (lastPass.TryGetValue(who, out t) && Time.unscaledTime - t < 0.45f) return;
            lastPass[who] = Time.unscaledTime;
            // Cleared entirely above 200 entries, which also resets every cooldown.
            if (lastPass.Count > 200) lastPass.Clear();

            AudioClip enter = Pick("portal_enter", null), exit = Pick("portal_exit", null);
            if (enter == null && exit == null)
            {
                // Built-in sound used only when neither private clip exists.
                Sounds.Play(voice, Snd.PortalPass, 0.9f * volume);
                return;
            }
            if (enter != null) Sounds.Play(voice, enter, 0.85f * volume);
            if (exit != null) Sounds.Play(voice, exit, 0.85f * volume);
        }

        // Any living player to play a sound from, or null.
        public static Controller AnyVoice()
        {
            List<Controller> alive = Players.Alive;
            return alive.Count > 0 ? alive[0] : null;
        }
    }
}
