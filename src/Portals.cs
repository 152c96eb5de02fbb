/*
 * Keeps the portals players place, fits new portal mouths onto flat level geometry or movable box
 * bodies, and answers the questions asked while bodies pass through them. Place picks TryFit or
 * TryFitHost, both of which run Fit; Fit tries mouth sizes and offsets and asks Covered, which
 * probes the surface with SurfaceRay and Blocked, while Solid, Host, Allowed and Decor filter the
 * colliders. Create builds the portal object, adds it to Open, and Place records it in the owner's
 * blue/orange pair. Crossing, Turn and ExitPoint map travel from one mouth to its partner, and
 * ExitOpen, Pushable and ShoveAside decide whether the exit is clear and clear it. Fitting works
 * in the Y–Z plane, with x forced to zero.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using WeaponFramework;

namespace Arsenal
{
    internal static class Portals
    {
        /// <summary>
        /// Base layer mask for surface queries; SurfaceMask removes the decor layers from it.
        /// </summary>
        public const int NotPlayers = -536874753;
        /// <summary>
        /// ExitOpen passes when the push mass is at least this share of the blocking mass: 120 of
        /// blockers needs a push mass of 30.
        /// </summary>
        public const float PushRatio = 0.25f;
        /// <summary>
        /// Free bodies lighter than this never block an exit (see Pushable).
        /// </summary>
        public const float HeavyProp = 100f;
        /// <summary>
        /// Smallest full mouth width on a host body, so Fit's smallest half there is 0.625 instead
        /// of 0.45 on static surfaces.
        /// </summary>
        public const float MinHostFace = 1.25f;

        /// <summary>
        /// Written by ExitOpen only after it finds blockers; a free exit or an outright block
        /// leaves the previous value.
        /// </summary>
        public static float LastBlockMass;
        /// <summary>
        /// Built on first use and shared by every halo.
        /// </summary>
        private static Texture2D haloTex;

        /// <summary>
        /// Per owner: index 0 holds the blue portal and index 1 the orange one; Forget nulls a slot
        /// without removing the entry.
        /// </summary>
        private static readonly Dictionary<Controller, Portal[]> pairs = new Dictionary<Controller, Portal[]>();
        /// <summary>
        /// Every created portal; Crossing and Carries scan it, and Forget removes from it.
        /// </summary>
        public static readonly List<Portal> Open = new List<Portal>();
        /// <summary>
        /// Used when ExitOpen gets no list of its own, so its contents are overwritten on each such
        /// call.
        /// </summary>
        private static readonly List<Rigidbody> scratch = new List<Rigidbody>();
        /// <summary>
        /// Name parts that mark small static scenery as decor in Decor.
        /// </summary>
        private static readonly string[] decorWords = new string[]
        {
            "plant", "plants", "grass", "bush", "bushes", "leaf", "leaves", "flower", "flowers",
            "vine", "vines", "decor", "decoration", "deco", "fern", "weed", "weeds", "moss"
        };
        /// <summary>
        /// -1 means the mask has not been computed yet.
        /// </summary>
        private static int decorLayers = -1;

        // Width a body can pass through: the narrower of the two mouths.
        public static float Pass(Portal p)
        {
            // A portal of half 0.6 whose partner has half 1.0 passes 1.2; without a partner
            // nothing passes.
            Portal partner = p != null ? p.Partner : null;
            if (partner == null) return 0f;
            return 2f * Mathf.Min(p.Half, partner.Half);
        }

        public static bool Fits(Portal p, Vector3 extents)
        {
            // Projects the box extents onto the mouth's tangent to get the body's width along the
            // mouth. A tangent of (0,0,1) with extents.z 0.5 needs a pass width of at least 0.95.
            return 2f * (Mathf.Abs(p.Tangent.y) * extents.y + Mathf.Abs(p.Tangent.z) * extents.z) <= Pass(p) + 0.05f;
        }

        // True when the exit side is free, or blocked only by bodies light enough to push.
        public static bool ExitOpen(Portal p, Vector3 extents, float along, float pushMass, Rigidbody self, List<Rigidbody> movers)
        {
            // Cleared first so the caller's list ends up holding only this call's blockers.
            List<Rigidbody> blockers = movers ?? scratch;
            blockers.Clear();
            Portal exit = p != null ? p.Partner : null;
            if (exit == null) return false;

            // The entry tangent is turned into the exit's frame so that sideways offsets keep
            // their sense.
            Vector3 tangent = Turn(p, exit) * p.Tangent;
            // Width is the body's span along the mouth, capped at the exit width; depth is its
            // span along the normal, clamped to 0.5–1.2.
            float width = Mathf.Min(2f * (Mathf.Abs(p.Tangent.y) * extents.y + Mathf.Abs(p.Tangent.z) * extents.z), 2f * exit.Half);
            float depth = Mathf.Clamp(2f * (Mathf.Abs(p.Normal.y) * extents.y + Mathf.Abs(p.Normal.z) * extents.z), 0.5f, 1.2f);
            // How far the body's centre can slide along the exit and still stay inside it: with
            // half 1.0 and width 1.2 the slack is 0.4, so an along of 0.9 is clamped to 0.4.
            float slack = Mathf.Max(0f, exit.Half - width * 0.5f);
            // The probe box sits just in front of the exit face: half the depth plus 0.06 out
            // along the exit normal.
            Vector3 centre = exit.Centre + tangent * Mathf.Clamp(along, -slack, slack) + exit.Normal * (depth * 0.5f + 0.06f);
            // Local z runs along the exit tangent and local y along its normal, matching the
            // extents passed to OverlapBox below.
            Quaternion rotation = Quaternion.LookRotation(tangent, exit.Normal);
            float mass = 0f;

            // Hits on the exit's own surfaces and on decor are skipped. Any other collider without
            // a rigidbody, or any kinematic body, blocks outright. Everything else adds its mass
            // once, however many of its colliders overlap.
            foreach (Collider c in Physics.OverlapBox(centre, new Vector3(0.35f, depth * 0.47f, width * 0.45f), rotation, -1, QueryTriggerInteraction.Ignore))
            {
                if (exit.Surfaces.Contains(c) || Decor(c)) continue;
                Rigidbody body = c.attachedRigidbody;
                if (body == null) return false;
                if (body == self || Pushable(body)) continue;
                if (body.isKinematic) return false;
                if (!blockers.Contains(body))
                {
                    blockers.Add(body);
                    mass += body.mass;
                }
            }
            // Returns before LastBlockMass is written.
            if (blockers.Count == 0) return true;

            // Whatever rests on top of a blocker has to be pushed as well.
            for (int i = 0; i < blockers.Count && i < 8; i++)
            {
                // Only the first eight entries are checked, but bodies added during this loop can
                // fall inside those eight and are then checked in turn.
                Collider col = blockers[i].GetComponentInChildren<Collider>();
                // A blocker without any collider falls back to a unit box around its centre of
                // mass.
                Bounds bounds = col != null ? col.bounds : new Bounds(blockers[i].worldCenterOfMass, Vector3.one);
                // The probe sits 0.4 above the blocker's top, at x = 0 and centred on its z.
                foreach (Collider c in Physics.OverlapBox(new Vector3(0f, bounds.max.y + 0.4f, bounds.center.z),
                                                          new Vector3(0.35f, 0.35f, Mathf.Max(0.2f, bounds.extents.z * 0.9f)),
                                                          Quaternion.identity, -1, QueryTriggerInteraction.Ignore))
                {
                    Rigidbody body = c.attachedRigidbody;
                    if (body != null && body != self && !body.isKinematic && !Pushable(body) && !blockers.Contains(body))
                    {
                        blockers.Add(body);
                        mass += body.mass;
                    }
                }
            }
            // Example: blockers totalling 120 need a pushMass of 30 or more.
            LastBlockMass = mass;
            return pushMass >= mass * PushRatio;
        }

        public static bool Pushable(Rigidbody r)
        {
            // Free bodies under HeavyProp mass, players, and weapon-related bodies never count as
            // blockers.
            if (r.mass < HeavyProp && !r.isKinematic) return true;
            // A body whose root carries a Controller is a player or part of one.
            if (r.transform.root.GetComponent<Controller>() != null) return true;
            return r.GetComponent<WeaponPickUp>() != null
                || r.GetComponent<Weapon>() != null
                || r.GetComponent<Projectile>() != null
                || r.GetComponent<RayCastForward>() != null;
        }

        /// <summary>
        /// Each mover gets velocity along q's normal, with speed clamped to 2.5–6, so a speed of 10
        /// gives 6. On a mouth facing mostly up or down, each mover is also pushed 2.5 sideways
        /// toward whichever side of the centre it already lies on.
        /// </summary>
        public static void ShoveAside(Portal q, List<Rigidbody> movers, float speed)
        {
            foreach (Rigidbody b in movers)
            {
                if (b == null) continue;
                Vector3 push = q.Normal * Mathf.Clamp(speed, 2.5f, 6f);
                if (Mathf.Abs(q.Normal.y) > 0.5f)
                {
                    float side = Vector3.Dot(b.worldCenterOfMass - q.Centre, q.Tangent);
                    push += q.Tangent * (side >= 0f ? 2.5f : -2.5f);
                }
                // Woken first so that a sleeping body responds to the velocity change.
                b.WakeUp();
                b.velocity += push;
            }
        }

        /// <summary>
        /// True when any open portal is hosted on rb.
        /// </summary>
        public static bool Carries(Rigidbody rb)
        {
            foreach (Portal p in Open)
                if (p != null && p.Host == rb) return true;
            return false;
        }

        /// <summary>
        /// Unlisting only: the portal's object is not destroyed here.
        /// </summary>
        public static void Forget(Portal p)
        {
            Open.Remove(p);
            Portal[] pair;
            if (p.Owner != null && pairs.TryGetValue(p.Owner, out pair))
            {
                for (int i = 0; i < 2; i++)
                    if (pair[i] == p) pair[i] = null;
            }
        }

        /// <summary>
        /// Plays the invalid sound only when a shooter is given and logs only when ARSENAL_BENCH is
        /// "1". Both flashes are drawn at x = 0.
        /// </summary>
        public static void Fizzle(Vector3 at, bool orange, Controller by = null)
        {
            if (by != null)
                Sounds.Play(by, PortalSounds.Pick("portal_invalid", null), 0.7f);
            if (Environment.GetEnvironmentVariable("ARSENAL_BENCH") == "1")
                Plugin.Log.LogInfo("Portal shot fizzled at " + at.ToString());
            at.x = 0f;
            Fx.Flash(at, orange ? PortalGun.Orange : PortalGun.Blue, 0.5f, 0.12f);
            Fx.Flash(at, new Color(0.6f, 0.6f, 0.6f), 0.4f, 0.2f);
        }

        /// <summary>
        /// The object faces LookRotation(t, n), so its local z runs along the mouth and local y
        /// along the normal. The glow boxes are therefore sized along z by the mouth width.
        /// </summary>
        public static Portal Create(string name, Vector3 centre, Vector3 n, Vector3 t, float half, List<Collider> surfaces, Rigidbody host, Color c)
        {
            GameObject go = new GameObject(name);
            go.AddComponent<RemoveOnLevelChange>();
            go.transform.position = centre;
            go.transform.rotation = Quaternion.LookRotation(t, n);

            Transform look = new GameObject("Look").transform;
            look.SetParent(go.transform, false);
            WeaponModels.Build(look, new WeaponModel()
                .Glow(Vector3.zero, new Vector3(0.35f, 0.16f, half * 2f), c, 2.2f, 0f, false)
                .Glow(new Vector3(-0.01f, 0f, 0f), new Vector3(0.36f, 0.05f, half * 2f * 0.85f), Color.Lerp(c, Color.white, 0.6f), 2.6f, 0f, false));
            Halo(go.transform, c, half);

            Portal portal = go.AddComponent<Portal>();
            PortalAmbience.Add(portal, half, c);
            portal.Colour = c;
            portal.Centre = centre;
            portal.Normal = n;
            portal.Tangent = t;
            portal.Half = half;
            foreach (Collider s in surfaces)
                if (s != null && !portal.Surfaces.Contains(s)) portal.Surfaces.Add(s);

            // The centre, normal and tangent are also stored in the host's local space.
            if (host != null)
            {
                Transform ht = host.transform;
                portal.Host = host;
                portal.HostWasSet = true;
                portal.HostCentre = ht.InverseTransformPoint(centre);
                portal.HostNormal = ht.InverseTransformDirection(n);
                portal.HostTangent = ht.InverseTransformDirection(t);
            }
            // Registered in Open before PortalRunner.Ensure is called.
            Open.Add(portal);
            PortalRunner.Ensure();
            return portal;
        }

        // Fits a mouth where the shot hit, opens it for the owner and closes the owner's older
        // portal of that colour; false when no mouth fits there.
        public static bool Place(Controller owner, bool orange, RaycastHit hit)
        {
            Vector3 centre, n, t;
            float half;
            List<Collider> surfaces = new List<Collider>();
            // A hit on a collider with a rigidbody is fitted as a host; any other hit is fitted as
            // a static surface.
            Rigidbody host = hit.collider != null ? hit.collider.attachedRigidbody : null;
            bool fits = host != null ? TryFitHost(hit, out centre, out n, out t, out half, surfaces)
                : TryFit(hit, out centre, out n, out t, out half, surfaces);
            if (!fits) return false;
            Portal old = Get(owner, orange);
            // The old portal is removed only after a fit succeeds, so a failed shot leaves it in
            // place.
            if (old != null) { Forget(old); UnityEngine.Object.Destroy(old.gameObject); }
            Portal p = Create(orange ? "Arsenal portal orange" : "Arsenal portal blue", centre, n, t, half, surfaces, host,
                orange ? PortalGun.Orange : PortalGun.Blue);
            p.Owner = owner;
            p.Orange = orange;
            Portal[] pair;
            // The pair array is created on this owner's first portal.
            if (!pairs.TryGetValue(owner, out pair)) pairs[owner] = pair = new Portal[2];
            pair[orange ? 1 : 0] = p;
            return true;
        }

        /// <summary>
        /// Null when the owner is null, has never placed a portal, or that slot has been forgotten.
        /// </summary>
        public static Portal Get(Controller owner, bool orange)
        {
            Portal[] pair;
            if (owner == null || !pairs.TryGetValue(owner, out pair)) return null;
            return pair[orange ? 1 : 0];
        }

        public static bool TryFit(RaycastHit hit, out Vector3 centre, out Vector3 n, out Vector3 t, out float half, List<Collider> surfaces)
        {
            centre = n = t = Vector3.zero;
            half = 0f;
            // Only static colliders; bodies go through TryFitHost.
            if (hit.collider == null || hit.collider.attachedRigidbody != null) return false;
            return Fit(hit, out centre, out n, out t, out half, surfaces);
        }

        public static bool TryFitHost(RaycastHit hit, out Vector3 centre, out Vector3 n, out Vector3 t, out float half, List<Collider> surfaces)
        {
            centre = n = t = Vector3.zero;
            half = 0f;
            // Requires a collider that passes Host.
            if (!Host(hit.collider)) return false;
            return Fit(hit, out centre, out n, out t, out half, surfaces);
        }

        /// <summary>
        /// The texture is white with an alpha falloff: about 1 at the centre, about 0.04 at the
        /// middle of the left and right edges, and 0 at the corners, where the subtracted exp(-8.2)
        /// cancels the term exactly.
        /// </summary>
        private static void Halo(Transform portal, Color c, float half)
        {
            if (haloTex == null)
            {
                Texture2D tex = new Texture2D(128, 64, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                haloTex = tex;
                Color[] pixels = new Color[128 * 64];
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 128; x++)
                    {
                        float u = (x + 0.5f) / 128f * 2f - 1f;
                        float v = (y + 0.5f) / 64f * 2f - 1f;
                        float alpha = Mathf.Exp(-(u * u * 3.2f + v * v * 5f)) - Mathf.Exp(-8.2f);
                        pixels[y * 128 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha));
                    }
                }
                haloTex.SetPixels(pixels);
                haloTex.Apply(false, false);
            }

            GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "Halo";
            // The quad's collider is removed so the halo does not take part in physics.
            UnityEngine.Object.Destroy(quad.GetComponent<Collider>());
            quad.transform.SetParent(portal, false);
            // The quad faces along the portal's local x and sits 1.5 along it, 1.6 times the mouth
            // width wide and 1.6 high.
            quad.transform.localRotation = Quaternion.LookRotation(Vector3.left, Vector3.up);
            quad.transform.localPosition = new Vector3(-1.5f, 0f, 0f);
            quad.transform.localScale = new Vector3(half * 2f * 1.6f, 1.6f, 1f);
            MeshRenderer renderer = quad.GetComponent<MeshRenderer>();
            // Each halo gets its own material, tinted with the portal colour at alpha 0.38.
            renderer.sharedMaterial = new Material(Shader.Find("Sprites/Default"))
            {
                mainTexture = haloTex,
                color = new Color(c.r, c.g, c.b, 0.38f)
            };
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        // Searches from the widest mouth down to the narrowest, sliding along the
        // surface, for a spot the whole mouth fully covers.
        private static bool Fit(RaycastHit hit, out Vector3 centre, out Vector3 n, out Vector3 t, out float half, List<Collider> surfaces)
        {
            centre = Vector3.zero;
            t = Vector3.zero;
            half = 1.45f;
            n = hit.normal;
            // After x is dropped, the normal must keep a squared length of at least 0.5, which
            // rejects surfaces facing mostly along x.
            n.x = 0f;
            bool onHost = hit.collider != null && hit.collider.attachedRigidbody != null;
            if (!(onHost ? Host(hit.collider) : Solid(hit.collider)) || n.sqrMagnitude < 0.5f) return false;
            n.Normalize();
            if (!onHost)
            {
                // A static surface must lie within about 0.98 of a Y or Z axis and is then snapped
                // onto that axis; host normals keep their tilt.
                if (Mathf.Abs(n.y) < 0.98f && Mathf.Abs(n.z) < 0.98f) return false;
                n = Mathf.Abs(n.y) > Mathf.Abs(n.z)
                    ? new Vector3(0f, Mathf.Sign(n.y), 0f)
                    : new Vector3(0f, 0f, Mathf.Sign(n.z));
            }
            // The tangent is the normal turned a quarter turn in the Y–Z plane: a floor with
            // normal (0,1,0) gets (0,0,1), and a wall with normal (0,0,1) gets (0,-1,0).
            t = new Vector3(0f, -n.z, n.y);
            Vector3 point = hit.point;
            point.x = 0f;

            // Slides of up to ±1.5 in 0.25 steps, nearest first.
            float[] offsets = new float[] { 0f, 0.25f, -0.25f, 0.5f, -0.5f, 0.75f, -0.75f, 1f, -1f, 1.25f, -1.25f, 1.5f, -1.5f };
            List<float> halves = new List<float>();
            // On a static surface the halves run 1.45, 1.35, … 0.55 and then 0.45; on a host they
            // run 1.45 … 0.65 and then 0.625.
            float smallest = (onHost ? MinHostFace : 0.9f) * 0.5f;
            for (float h = 1.45f; h > smallest + 0.001f; h -= 0.1f)
                halves.Add(h);
            halves.Add(smallest);

            // The widest half is tried at every offset before a narrower one, and the first
            // covered spot wins.
            foreach (float h in halves)
            {
                foreach (float offset in offsets)
                {
                    Vector3 at = point + t * offset;
                    surfaces.Clear();
                    if (Covered(at, n, t, h, onHost ? hit.collider : null, surfaces))
                    {
                        // Lifted 0.02 off the surface.
                        centre = at + n * 0.02f;
                        half = h;
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool Covered(Vector3 c, Vector3 n, Vector3 t, float half, Collider only, List<Collider> surfaces)
        {
            // Samples every 0.25 across the mouth, clamping the last sample to the edge: half 0.45
            // gives -0.45, -0.2, 0.05, 0.3 and 0.45.
            for (float s = -half; s < half + 0.249f; s += 0.25f)
            {
                RaycastHit hit;
                Vector3 from = c + t * Mathf.Min(s, half) + n * 0.3f;
                // Each probe starts 0.3 out from the surface and fails if any non-decor collider
                // lies within 0.08 of that point.
                if (Blocked(from, 0.08f)) return false;
                if (!SurfaceRay(from, -n, out hit, 0.45f)) return false;
                // The ray back must hit the host itself, or any Solid collider when there is no
                // host. It must face the same way within 0.98 and land 0.3 ± 0.06 away, so the
                // surface is flat to about 6 cm.
                if ((only != null ? hit.collider != only : !Solid(hit.collider))
                    || Vector3.Dot(hit.normal, n) < 0.98f
                    || Mathf.Abs(hit.distance - 0.3f) > 0.06f)
                    return false;
                if (!surfaces.Contains(hit.collider)) surfaces.Add(hit.collider);
            }
            // A box 0.5 behind the surface adds the other eligible colliders that the mouth rests
            // on.
            foreach (Collider g in Physics.OverlapBox(c - n * 0.5f, new Vector3(0.6f, 0.45f, half), Quaternion.LookRotation(t, n), SurfaceMask, QueryTriggerInteraction.Ignore))
            {
                if ((only != null ? g == only : Solid(g)) && !surfaces.Contains(g))
                    surfaces.Add(g);
            }
            return true;
        }

        private static bool Blocked(Vector3 at, float r)
        {
            // Decor colliders never count as blocking.
            foreach (Collider c in Physics.OverlapSphere(at, r, SurfaceMask, QueryTriggerInteraction.Ignore))
                if (!Decor(c)) return true;
            return false;
        }

        public static bool SurfaceRay(Vector3 from, Vector3 dir, out RaycastHit hit, float dist)
        {
            hit = default(RaycastHit);
            // RaycastAll returns hits in no set order, so the nearest non-decor hit is chosen by
            // distance.
            RaycastHit[] hits = Physics.RaycastAll(from, dir, dist, SurfaceMask, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            foreach (RaycastHit h in hits)
            {
                if (h.distance < nearest && !Decor(h.collider))
                {
                    nearest = h.distance;
                    hit = h;
                }
            }
            return nearest < float.MaxValue;
        }

        // A movable box that may carry a portal: not a player, not a weapon.
        public static bool Host(Collider c)
        {
            // Only a non-trigger BoxCollider with a rigidbody qualifies.
            if (c == null || c.isTrigger || !(c is BoxCollider) || c.attachedRigidbody == null) return false;
            Rigidbody body = c.attachedRigidbody;
            // Bodies under a Controller root, and weapon pickups, are refused.
            if (body.transform.root.GetComponent<Controller>() != null || body.GetComponent<WeaponPickUp>() != null) return false;
            return Allowed(c);
        }

        public static bool Solid(Collider c)
        {
            // Only static colliders count: any attached rigidbody fails.
            if (c == null || c.isTrigger || c.attachedRigidbody != null) return false;
            return Allowed(c);
        }

        private static bool Allowed(Collider c)
        {
            int layer = c.gameObject.layer;
            // Layers 8–11 and 29, lava-tagged objects and materials named with "ice" are refused.
            if ((layer >= 8 && layer <= 11) || layer == 29 || Decor(c)) return false;
            if (c.CompareTag("Lava")) return false;
            if (c.sharedMaterial != null && Word(c.sharedMaterial.name, "ice")) return false;
            // The collider and all of its ancestors are checked; "lava" is checked only on the
            // collider's own object.
            for (Transform tr = c.transform; tr != null; tr = tr.parent)
            {
                string name = tr.name;
                if (tr == c.transform && Word(name, "lava")) return false;
                if (Word(name, "ice") || Word(name, "spike") || Word(name, "spikes") || Word(name, "door")) return false;
                if (Word(name, "death") || Word(name, "kill") || Word(name, "killzone")) return false;
                if (tr.GetComponent<DestructiblePiece>() != null
                    || tr.GetComponent<DestructibleObject>() != null
                    || tr.GetComponent<LavaFlow>() != null
                    || tr.GetComponent<GhostPlatform>() != null
                    || tr.GetComponent<IceEffect>() != null)
                    return false;
            }
            return true;
        }

        // Whether the name holds the word as a whole part, split at non-letters
        // and at lower-to-upper case changes.
        internal static bool Word(string name, string word)
        {
            // For example, "IcePlatform" splits at the 'P', so its part "Ice" matches "ice", while
            // "Police" has no such part. "door2" ends its part at the '2'.
            if (string.IsNullOrEmpty(name)) return false;
            int start = 0;
            for (int end = 1; end <= name.Length; end++)
            {
                bool boundary = end == name.Length
                    || !char.IsLetter(name[end])
                    || (char.IsUpper(name[end]) && char.IsLower(name[end - 1]));
                if (!boundary) continue;
                int first = start;
                while (first < end && !char.IsLetter(name[first])) first++;
                if (end - first == word.Length
                    && string.Compare(name, first, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    return true;
                start = end;
            }
            return false;
        }

        private static int DecorLayers()
        {
            // Computed once and then cached. A layer counts when it ignores collisions with both
            // layer 8 and layer 9, excluding layers 8–11 and 29.
            if (decorLayers < 0)
            {
                decorLayers = 0;
                for (int layer = 0; layer < 32; layer++)
                {
                    if (layer >= 8 && layer <= 11) continue;
                    if (layer != 29 && Physics.GetIgnoreLayerCollision(layer, 8) && Physics.GetIgnoreLayerCollision(layer, 9))
                        decorLayers |= 1 << layer;
                }
                Plugin.Log.LogInfo("Portal: scenery layers players pass through: 0x" + decorLayers.ToString("X"));
            }
            return decorLayers;
        }

        public static bool Decor(Collider c)
        {
            if (c == null) return false;
            // Any collider on a decor layer is decor, even a body.
            if ((DecorLayers() & (1 << c.gameObject.layer)) != 0) return true;
            // Off the decor layers, only small static colliders can be decor: none with a
            // rigidbody, and none larger than 2.2 in y or z.
            if (c.attachedRigidbody != null) return false;
            Vector3 size = c.bounds.size;
            if (Mathf.Max(size.y, size.z) > 2.2f) return false;
            // Checks the names of the collider's object and its parents for decor words, stopping
            // before the root, whose name is never checked.
            for (Transform tr = c.transform; tr != null && tr.parent != null; tr = tr.parent)
            {
                foreach (string w in decorWords)
                    if (Word(tr.name, w)) return true;
            }
            return false;
        }

        public static int SurfaceMask
        {
            get { return NotPlayers & ~DecorLayers(); }
        }

        /// <summary>
        /// Rotation about x that turns the reversed entry normal onto the exit normal. Entry on a
        /// floor (0,1,0) gives π, exit on a wall (0,0,1) gives π/2, so the angle is -90° and a
        /// downward (0,-1,0) becomes (0,0,1).
        /// </summary>
        public static Quaternion Turn(Portal from, Portal to)
        {
            Vector3 entry = -from.Normal;
            Vector3 exit = to.Normal;
            return Quaternion.AngleAxis((Mathf.Atan2(exit.z, exit.y) - Mathf.Atan2(entry.z, entry.y)) * Mathf.Rad2Deg, Vector3.right);
        }

        /// <summary>
        /// Returns the first open, partnered portal that the step crosses from in front to behind
        /// while moving toward it, and sets along to the crossing point's offset along that mouth.
        /// </summary>
        public static Portal Crossing(Vector3 from, Vector3 step, out float along)
        {
            along = 0f;
            for (int i = 0; i < Open.Count; i++)
            {
                Portal p = Open[i];
                if (p == null || p.Partner == null) continue;
                float before = Vector3.Dot(from - p.Centre, p.Normal);
                float after = Vector3.Dot(from + step - p.Centre, p.Normal);
                // In front allows 0.05 behind the face and behind allows 0.02 in front of it, so a
                // step that starts or ends near the face still counts.
                if (before < -0.05f || after > 0.02f || Vector3.Dot(step, p.Normal) >= 0f) continue;
                // Fraction of the step at which the face is reached: before 0.3 and after -0.1
                // give 0.75. An almost flat step uses 0.
                float frac = before - after > 1e-05f ? Mathf.Clamp01(before / (before - after)) : 0f;
                float side = Vector3.Dot(from + step * frac - p.Centre, p.Tangent);
                if (Mathf.Abs(side) > p.Half) continue;
                along = side;
                return p;
            }
            return null;
        }

        public static Vector3 ExitPoint(Portal from, Portal to, float along, float outward)
        {
            Vector3 tangent = Turn(from, to) * from.Tangent;
            // Keeps the exit point 0.2 inside the mouth's ends: half 0.6 limits along to ±0.4.
            float limit = Mathf.Max(0f, to.Half - 0.2f);
            return to.Centre + to.Normal * outward + tangent * Mathf.Clamp(along, -limit, limit);
        }

        public static void Whoosh(Portal from, Portal to)
        {
            // One flash on each mouth, the exit's slightly larger and longer.
            Fx.Flash(from.Centre, from.Colour, 0.8f, 0.12f);
            Fx.Flash(to.Centre, to.Colour, 1f, 0.15f);
        }
    }
}
