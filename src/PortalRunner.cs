using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Arsenal
{
    // Portals.
    //
    // A portal is a pair of Portal Gun shots. Stick one where you are shooting
    // and the next one where you need to land: an object shot into a portal
    // leaves through the other. Works for loose bodies and the players' own
    // bodies.
    //
    // A pass is four things:
    //   - rotate the movement through the link,
    //   - move the body the same way,
    //   - let exactly the surfaces at each end go through,
    //   - and lift the body back out when it keeps looping between floors.
    internal sealed class PortalRunner : MonoBehaviour
    {
        private static PortalRunner runner;

        private float scanAt;

        private float crateCheck;
        private readonly Dictionary<UnityEngine.Object, float> cooldown =
            new Dictionary<UnityEngine.Object, float>();
        private Rigidbody[] loose = new Rigidbody[0];

        // Collision pairs this mod has switched off. They come back the moment
        // the body is past the plane or the portal is gone.
        private readonly Dictionary<long, Pair> ignored = new Dictionary<long, Pair>();
        private readonly HashSet<long> keep = new HashSet<long>();
        private readonly List<long> drop = new List<long>();

        // Colliders and radii per body, cached and cleared every ten seconds.
        private float cacheClear;
        private readonly Dictionary<Rigidbody, Collider[]> colliders
            = new Dictionary<Rigidbody, Collider[]>();
        private readonly Dictionary<Rigidbody, float> radii
            = new Dictionary<Rigidbody, float>();

        // Players whose centre is inside a mouth this tick.
        public static readonly HashSet<Controller> InPortal = new HashSet<Controller>();

        private readonly Dictionary<Controller, Vector3> playerSize = new Dictionary<Controller, Vector3>();
        private readonly Dictionary<Controller, float> playerMass = new Dictionary<Controller, float>();
        private readonly Dictionary<long, bool> exitOpen = new Dictionary<long, bool>();

        private readonly List<Rigidbody> movers = new List<Rigidbody>();

        // Body and portal pairs in a mouth, rebuilt each tick.
        private HashSet<long> engaged = new HashSet<long>();
        private HashSet<long> engagedNext = new HashSet<long>();

        // Everyone inside a mouth this tick.
        private static HashSet<long> rootsIn = new HashSet<long>();
        private static HashSet<long> rootsNext = new HashSet<long>();
        public static bool RootIn(UnityEngine.Object root, Portal p)
        {
            return root != null && p != null && rootsIn.Contains(Key(root, p));
        }

        // One counter per body, not one per pair.
        private readonly Dictionary<UnityEngine.Object, Track> tracks = new Dictionary<UnityEngine.Object, Track>();

        // Players only: bodies switched to continuous collision detection,
        // with the mode they had before.
        private readonly Dictionary<Rigidbody, CollisionDetectionMode> ccd
            = new Dictionary<Rigidbody, CollisionDetectionMode>();
        private readonly List<Rigidbody> ccdDrop = new List<Rigidbody>();

        private readonly Dictionary<WeaponPickUp, float> lift
            = new Dictionary<WeaponPickUp, float>();

        private readonly Rigidbody[] oneBody = new Rigidbody[1];

        private static readonly List<GameObject> testCrates = new List<GameObject>();
        private static GameObject crateTemplate;
        private static GameObject bigCrateTemplate;

        /// <summary>
        /// Creates the single runner on a host kept across scenes; later calls do nothing.
        /// </summary>
        public static void Ensure()
        {
            if (runner != null) return;
            GameObject host = new GameObject("Arsenal Portals");
            UnityEngine.Object.DontDestroyOnLoad(host);
            runner = host.AddComponent<PortalRunner>();
            host.AddComponent<PortalGhosts>();
            host.AddComponent<PortalFall>();
        }

        /// <summary>
        /// Bodies with no cooldown entry are ready.
        /// </summary>
        private bool Ready(UnityEngine.Object o)
        {
            float until;
            return !cooldown.TryGetValue(o, out until) || Time.time >= until;
        }

        // Test crates, delivered through a file:
        //
        //   "cache"  a crate from the map, kept with its object switched off;
        //   "clear"  takes all of them away again;
        //   "z y" or "z y big": drops one at that spot (the big one from the
        //            largest crate on the map, for size tests).
        //
        // The result comes back through the log file. The file is read
        // every half second rather than each frame.
        private void Update()
        {
            // The file is checked on real time, so a paused or slowed game still reads it.
            if (Time.unscaledTime < crateCheck) return;
            crateCheck = Time.unscaledTime + 0.5f;
            string path = Path.Combine(BepInEx.Paths.BepInExRootPath, "Arsenal-crate.txt");
            if (!File.Exists(path)) return;
            try
            {
                string[] bits = File.ReadAllText(path).Trim().Split(' ');
                // The file is removed before it is acted on, so a bad command runs once and is not
                // retried every half second.
                File.Delete(path);
                Rigidbody small = null, big = null;
                float smallSize = float.MaxValue, bigSize = 0f;
                foreach (Rigidbody r in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
                {
                    if (!r.name.StartsWith("Crate") || r.isKinematic) continue;
                    Collider c = r.GetComponentInChildren<Collider>();
                    float size = c != null ? Mathf.Max(c.bounds.size.y, c.bounds.size.z) : 99f;
                    // The smallest crate of size at least 1 and the largest under 10 become the
                    // templates.
                    if (size >= 1f && size < smallSize) { smallSize = size; small = r; }
                    if (size < 10f && size > bigSize) { bigSize = size; big = r; }
                }
                if (small != null && crateTemplate == null)
                {
                    GameObject hold = new GameObject("Arsenal test crate");
                    // The holder is inactive so the kept copies do not act in the scene, and it
                    // survives scene loads.
                    hold.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(hold);
                    crateTemplate = UnityEngine.Object.Instantiate(small.gameObject, hold.transform, false);
                    if (big != null)
                        bigCrateTemplate = UnityEngine.Object.Instantiate(big.gameObject, hold.transform, false);
                }
                if (bits[0] == "cache")
                {
                    Plugin.Log.LogInfo("Test crate cached: " + (crateTemplate != null));
                    return;
                }
                if (bits[0] == "clear")
                {
                    foreach (GameObject g in testCrates) if (g != null) UnityEngine.Object.Destroy(g);
                    testCrates.Clear();
                    Plugin.Log.LogInfo("Test crates cleared.");
                    return;
                }
                // The first number is z and the second y; x is zero, the plane every body here
                // moves in.
                Vector3 at = new Vector3(0f,
                    float.Parse(bits[1], CultureInfo.InvariantCulture),
                    float.Parse(bits[0], CultureInfo.InvariantCulture));
                GameObject from = bits.Length > 2 && bits[2] == "big" && bigCrateTemplate != null
                    ? bigCrateTemplate : crateTemplate != null ? crateTemplate
                    : small != null ? small.gameObject : BoxGun.Crate;
                if (from == null) { Plugin.Log.LogInfo("Test crate: no crate seen yet."); return; }
                GameObject spawned = UnityEngine.Object.Instantiate(from, at, Quaternion.identity);
                spawned.SetActive(true);
                testCrates.Add(spawned);
                Rigidbody rb = spawned.GetComponent<Rigidbody>();
                Plugin.Log.LogInfo("Test crate at " + at + ": kinematic " + rb.isKinematic
                    + ", constraints " + rb.constraints + ", mass " + rb.mass
                    + ", size " + spawned.GetComponentInChildren<Collider>().bounds.size + ".");
                // The crate is made free to move whatever the template had.
                rb.isKinematic = false;
                rb.velocity = Vector3.zero;
                rb.WakeUp();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Test crate: " + e.Message); }
        }

        private struct Pair
        {
            public Collider A;
            public Collider B;
        }

        private sealed class Track
        {
            public float Speed;
            public int FloorLoops;
            public Portal Rest;
            public float LastPass = -9f;
            public float FallUntil = -9f;
            public float LoopStart = -9f;
            public float LastLoop = -9f;
        }

        internal static float BodyMassOf(Controller c) { return BodyMass(c); }
        private static float BodyMass(Controller c)
        {
            // Guns are inventory: they ride along in the hand every pass.
            float m = 0f;
            foreach (Rigidbody b in WeaponFramework.Players.Bodies(c))
                if (b.GetComponent<Weapon>() == null) m += b.mass;
            return m;
        }

        // Memoised per player + portal, for the mouth tick only; the map's
        // colliders don't move while a tick finishes.
        private bool ExitOpenFor(int who, Portal p, Vector3 size, float along,
            float mass, Rigidbody self)
        {
            // The player id fills the high half and the portal id the low half; the portal id is
            // cast to uint so its sign does not spread into the high bits.
            long k = ((long)who << 32) ^ (uint)p.GetInstanceID();
            bool open;
            if (!exitOpen.TryGetValue(k, out open))
            {
                open = Portals.ExitOpen(p, size, along, mass, self, null);
                exitOpen[k] = open;
            }
            return open;
        }

        internal static Vector3 RagdollExtents(Controller c)
        {
            bool any = false;
            Vector3 min = Vector3.zero, max = Vector3.zero;
            foreach (Rigidbody b in WeaponFramework.Players.Bodies(c))
            {
                if (b.GetComponent<Weapon>() != null) continue;
                Vector3 p = b.worldCenterOfMass;
                if (!any) { min = max = p; any = true; }
                else { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            }
            // With no body parts a standing player's half size is assumed.
            if (!any) return new Vector3(0.3f, 1.3f, 0.3f);
            // Half the spread of body centres plus 0.25 for each part's own size.
            return (max - min) * 0.5f + new Vector3(0.25f, 0.25f, 0.25f);
        }

        public static Rigidbody[] LooseNow
        {
            get { return runner != null ? runner.loose : new Rigidbody[0]; }
        }

        internal static long Key(UnityEngine.Object a, UnityEngine.Object b)
        {
            // Same packing as ExitOpenFor: a in the high half, b as unsigned in the low half.
            return ((long)a.GetInstanceID() << 32) ^ (uint)b.GetInstanceID();
        }

        private Track TrackOf(UnityEngine.Object o)
        {
            Track t;
            if (!tracks.TryGetValue(o, out t))
            {
                // The tracks are all dropped past 200 entries so the dictionary cannot grow
                // without end; a dropped body simply starts its counts again.
                if (tracks.Count > 200) tracks.Clear();
                tracks[o] = t = new Track();
            }
            return t;
        }

        private bool Resting(UnityEngine.Object o, Portal p)
        {
            Track t;
            return o != null && tracks.TryGetValue(o, out t) && t.Rest == p && p != null;
        }

        // A body lifted out of a portal stays lifted until it has left the
        // area around that portal.
        private void UpdateRest(UnityEngine.Object o, Vector3 at)
        {
            Track t;
            if (o == null || !tracks.TryGetValue(o, out t) || t.Rest == null) return;
            Portal p = t.Rest;
            Vector3 rel = at - p.Centre;
            rel.x = 0f;
            float along = Vector3.Dot(rel, p.Tangent), d = Vector3.Dot(rel, p.Normal);
            // The rest ends once the body is LoopGap past the rim, more than 3.2 in front of the
            // plane or 0.6 behind it.
            if (Mathf.Abs(along) > p.Half + LoopGap || d > 3.2f || d < -0.6f)
            {
                t.Rest = null;
                t.FloorLoops = 0;
            }
        }

        private static bool IntoPortal(Vector3 point, Vector3 v)
        {
            point.x = 0f;
            foreach (Portal a in Portals.Open)
            {
                if (a == null || a.Partner == null || Vector3.Dot(v, a.Normal) >= 0f) continue;
                Vector3 rel = point - a.Centre;
                if (Mathf.Abs(Vector3.Dot(rel, a.Normal)) < 0.5f
                    && Mathf.Abs(Vector3.Dot(rel, a.Tangent)) < a.Half + 0.2f) return true;
            }
            return false;
        }

        public static float FallSpeed(Controller c)
        {
            Track t;
            return runner != null && c != null && runner.tracks.TryGetValue(c, out t)
                && Time.time < t.FallUntil ? t.Speed : 0f;
        }
        // How long the player has been going round, and how fast.
        public static float LoopTime(Controller c)
        {
            Track t;
            return runner != null && c != null && runner.tracks.TryGetValue(c, out t)
                && Time.time - t.LastLoop <= LoopGap ? Time.time - t.LoopStart : 0f;
        }
        public static float LoopSpeed(Controller c)
        {
            Track t;
            return runner != null && c != null && runner.tracks.TryGetValue(c, out t)
                && Time.time - t.LastLoop <= LoopGap ? t.Speed : 0f;
        }

        private void FixedUpdate()
        {
            keep.Clear();
            InPortal.Clear();
            engagedNext.Clear();
            rootsNext.Clear();
            // The caches keep dead bodies' colliders and radii no longer than ten seconds.
            if (Time.time > cacheClear) { cacheClear = Time.time + 10f; colliders.Clear(); radii.Clear(); }
            // Passes run only with at least two portals and outside network matches; the swaps and
            // restores below still run, so ignored pairs are restored when portals close.
            if (Portals.Open.Count >= 2 && !MatchmakingHandler.IsNetworkMatch)
            {
                // The scene is searched for loose bodies only every 0.1 s, since FindObjectsOfType
                // is slow.
                if (Time.time >= scanAt)
                {
                    scanAt = Time.time + 0.1f;
                    loose = Loose();
                }
                List<Controller> players = WeaponFramework.Players.Alive;
                // Every ray against the map, computed once per body and not once
                // per pair it belongs to.
                playerSize.Clear();
                playerMass.Clear();
                exitOpen.Clear();
                foreach (Controller c in players)
                {
                    playerSize[c] = RagdollExtents(c);
                    playerMass[c] = BodyMass(c);
                    UpdateRest(c, WeaponFramework.Players.Center(c));
                }
                foreach (Rigidbody l in loose)
                    if (l != null) UpdateRest(l, l.worldCenterOfMass);
                // Passes happen before the mouth check, so a body moved this tick is tested at its
                // new place.
                foreach (Controller c in players) if (Ready(c)) TryPlayer(c);
                foreach (Rigidbody l in loose) if (l != null && !l.isKinematic && Ready(l)) TryLoose(l);

                foreach (Controller c in players)
                {
                    bool inMouth = false;
                    Vector3 size;
                    if (!playerSize.TryGetValue(c, out size)) size = RagdollExtents(c);
                    float mass = playerMass[c];
                    int who = c.GetInstanceID();
                    Rigidbody hip = WeaponFramework.Players.Hip(c);
                    Vector3 v = hip != null ? hip.velocity : Vector3.zero;
                    v.x = 0f;
                    foreach (Rigidbody r in WeaponFramework.Players.Bodies(c))
                    {
                        if (Mouths(r, size, who, mass, null, c, v)) inMouth = true;
                    }
                    // A player counts as in a portal only when a body part is in a mouth and the
                    // centre is also near the plane.
                    if (inMouth && CentreInMouth(c)) InPortal.Add(c);
                    // No drag while the fall after a loop lasts.
                    Track st;
                    if (tracks.TryGetValue(c, out st) && Time.time < st.FallUntil)
                        foreach (Rigidbody r in WeaponFramework.Players.Bodies(c)) r.drag = 0f;
                }
                foreach (Rigidbody l in loose)
                {
                    if (l == null) continue;
                    Vector3 size = Extents(l);
                    Vector3 v = l.velocity;
                    v.x = 0f;
                    Mouths(l, size, l.GetInstanceID(), l.mass, l, l, v);
                    Hover(l, Over(l, size));
                }
            }
            else if (lift.Count > 0)
            {
                // With passes stopped no pickup hovers over a mouth: each gets its own lift back.
                foreach (KeyValuePair<WeaponPickUp, float> kv in lift)
                    if (kv.Key != null) kv.Key.upForce = kv.Value;
                lift.Clear();
            }
            // The sets are swapped rather than reallocated: what was gathered this tick becomes
            // the current set and the old one is cleared at the start of the next.
            HashSet<long> t0 = engaged; engaged = engagedNext; engagedNext = t0;
            HashSet<long> t1 = rootsIn; rootsIn = rootsNext; rootsNext = t1;

            if (Portals.Open.Count > 0)
            {
                Speedy();
            }
            else if (ccd.Count > 0)
            {
                // The bodies go back however they were found.
                foreach (KeyValuePair<Rigidbody, CollisionDetectionMode> kv in ccd)
                    if (kv.Key != null) kv.Key.collisionDetectionMode = kv.Value;
                ccd.Clear();
            }

            // Drops are only detectable by looking at the whole set afterwards.
            drop.Clear();
            foreach (KeyValuePair<long, Pair> kv in ignored)
                if (!keep.Contains(kv.Key)) drop.Add(kv.Key);
            foreach (long k in drop)
            {
                Pair p = ignored[k];
                if (p.A != null && p.B != null) Physics.IgnoreCollision(p.A, p.B, false);
                ignored.Remove(k);
            }
        }
        
        private static bool CentreInMouth(Controller c)
        {
            Vector3 centre = WeaponFramework.Players.Center(c);
            centre.x = 0f;
            foreach (Portal p in Portals.Open)
            {
                if (p == null || p.Partner == null) continue;
                Vector3 rel = centre - p.Centre;
                float t = Vector3.Dot(rel, p.Tangent), d = Vector3.Dot(rel, p.Normal);
                if (Mathf.Abs(t) < p.Half && d < 0.9f && d > -1.4f) return true;
            }
            return false;
        }

        private bool Over(Rigidbody rb, Vector3 size)
        {
            Vector3 at = rb.worldCenterOfMass;
            at.x = 0f;
            foreach (Portal p in Portals.Open)
            {
                if (p == null || p.Partner == null || Resting(rb, p)) continue;
                Vector3 rel = at - p.Centre;
                float along = Vector3.Dot(rel, p.Tangent), d = Vector3.Dot(rel, p.Normal);
                if (Mathf.Abs(along) < p.Half && d < 1.6f && d > -2f && Portals.Fits(p, size)
                    && ExitOpenFor(rb.GetInstanceID(), p, size, along, rb.mass, rb)) return true;
            }
            return false;
        }

        // A pickup's lift is off while it is over a mouth and back once it
        // is clear again.
        private void Hover(Rigidbody rb, bool inMouth)
        {
            WeaponPickUp item = rb.GetComponent<WeaponPickUp>();
            if (item == null) return;
            float was;
            bool held = lift.TryGetValue(item, out was);
            // The pickup's own lift is saved on entering a mouth and given back on leaving.
            if (inMouth && !held)
            {
                lift[item] = item.upForce;
                item.upForce = 0f;
                return;
            }
            if (!inMouth && held)
            {
                item.upForce = was;
                lift.Remove(item);
            }
        }

        private bool Mouths(Rigidbody rb, Vector3 size, int who, float mass, Rigidbody self,
            UnityEngine.Object root, Vector3 v)
        {
            bool inMouth = false;
            Vector3 at = rb.worldCenterOfMass;
            at.x = 0f;
            float radius = Radius(rb);
            foreach (Portal p in Portals.Open)
            {
                if (p == null || p.Partner == null || p.Surfaces.Count == 0 || Resting(root, p)) continue;
                // Overhang: how far the body gets through the plane in the
                // coming tick. Through the plane, not down it.
                float through = Mathf.Max(0f, -Vector3.Dot(v, p.Normal)) * Time.fixedDeltaTime * 1.5f;
                Vector3 rel0 = at - p.Centre;
                float reach = p.Half + 3f + through;
                if (rel0.sqrMagnitude > reach * reach) continue;
                float along = Vector3.Dot(rel0, p.Tangent);
                float d = Vector3.Dot(rel0, p.Normal);
                long key = Key(rb, p);
                // A body not yet engaged must be in front of the plane, inside the rim by 0.05 and
                // fitting this end; one already engaged gets a wider band so its surfaces stay
                // ignored while it is part way through.
                if (!engaged.Contains(key))
                {
                    // Behind the plane or past the rim: not at this portal
                    if (d < -0.05f || Mathf.Abs(along) > p.Half - 0.05f || d > 0.45f + radius + through) continue;
                    // ...nor when it doesn't fit.
                    if (!Portals.Fits(p, size)) continue;
                }
                else if (Mathf.Abs(along) > p.Half + 0.4f || d > 0.45f + radius + through || d < -(1.6f + radius)) continue;
                // Fits at this end but not the destination is a jam too.
                if (!ExitOpenFor(who, p, size, along, mass, self)) continue;
                inMouth = true;
                engagedNext.Add(key);
                rootsNext.Add(Key(root, p));
                // Only the body's own solid colliders are paired with this portal's surfaces; each
                // pair is switched off once and listed in keep so FixedUpdate does not turn it
                // back on this tick.
                foreach (Collider ours in Colliders(rb)) foreach (Collider theirs in p.Surfaces)
                {
                    if (ours == null || theirs == null) continue;
                    long pk = ((long)ours.GetInstanceID() << 32) ^ (uint)theirs.GetInstanceID();
                    if (!ignored.ContainsKey(pk))
                    {
                        Physics.IgnoreCollision(ours, theirs, true);
                        ignored[pk] = new Pair { A = ours, B = theirs };
                    }
                    keep.Add(pk);
                }
            }
            return inMouth;
        }

        private Collider[] Colliders(Rigidbody rb)
        {
            Collider[] held;
            if (colliders.TryGetValue(rb, out held)) return held;
            List<Collider> list = new List<Collider>();
            foreach (Collider c in rb.GetComponentsInChildren<Collider>(true))
                if (!c.isTrigger && c.attachedRigidbody == rb) list.Add(c);
            held = list.ToArray();
            colliders[rb] = held;
            return held;
        }

        private float Radius(Rigidbody rb)
        {
            float held;
            if (radii.TryGetValue(rb, out held)) return held;
            Vector3 e = Extents(rb);
            held = Mathf.Max(e.y, e.z);
            radii[rb] = held;
            return held;
        }

        private Portal Entering(Vector3 at, Vector3 v, Vector3 size, int who, float mass, Rigidbody self, UnityEngine.Object root)
        {
            foreach (Portal p in Portals.Open)
            {
                if (p == null || p.Partner == null || Resting(root, p)) continue;
                float into = Vector3.Dot(v, p.Normal);
                if (into >= -0.05f) continue;
                Vector3 rel = at - p.Centre;
                float along = Vector3.Dot(rel, p.Tangent), d = Vector3.Dot(rel, p.Normal);
                if (Mathf.Abs(along) > p.Half) continue;
                // The look-ahead in front of the plane grows with the speed into it, so a fast
                // body is caught one tick early rather than skipping past the plane between ticks.
                if (d > LoopGap - into * Time.fixedDeltaTime) continue;
                if (d < -1.2f) continue;
                // Behind the plane only counts for a body already in this mouth.
                if (d < -0.02f && ! rootsIn.Contains(Key(root, p))) continue;
                // In front of the plane it has to fit this end.
                if (d >= 0f && !Portals.Fits(p, size)) continue;
                // Only a body crossing the plane this tick goes through, and only
                // where the exit has room for it.
                if (d + into * Time.fixedDeltaTime >= 0f) continue;
                if (!Portals.ExitOpen(p, size, along, mass, self, movers))
                {
                    if (PortalBullets.Bench && Time.time >= blockLogAt)
                    {
                        blockLogAt = Time.time + 1f;
                        Plugin.Log.LogInfo("Portal: blocked for mass " + mass.ToString("0")
                            + " (props " + Portals.LastBlockMass.ToString("0") + ")");
                    }
                    continue;
                }
                return p;
            }
            return null;
        }
        
        private float blockLogAt;

        // Speed caps: a floor-to-ceiling loop, and any other pass.
        public const float LoopCap = 70f;
        public const float FlingCap = 30f;

        // Past this exit speed the body is pushed clear of the exit plane.
        public const float FastExit = 18f;

        public const float LoopGap = 0.6f;

        public const float LoopRamp = 4f;

        // How long to wait before a body can enter a portal again, from the
        // speed it came out at.
        private static float ReentryDelay(Vector3 vOut)
        {
            // The wait is the time to travel 1.5 at the exit speed, held between 0.03 and 0.15 s;
            // at speed 30 that is 0.05 s.
            return Mathf.Clamp(1.5f / Mathf.Max(vOut.magnitude, 0.01f), 0.03f, 0.15f);
        }

        // Set by a floor-to-ceiling loop that drops the sideways motion, so
        // the player is moved back onto the exit's middle.
        private bool recentre;

        private void TryPlayer(Controller c)
        {
            Rigidbody hip = WeaponFramework.Players.Hip(c);
            if (hip == null) return;
            Vector3 v = hip.velocity;
            v.x = 0f;
            Vector3 at = WeaponFramework.Players.Center(c);
            at.x = 0f;
            Vector3 size;
            if (!playerSize.TryGetValue(c, out size)) size = RagdollExtents(c);
            Portal entry = Entering(at, v, size, c.GetInstanceID(), BodyMass(c), null, c);
            if (entry == null) return;
            Portal exit = entry.Partner;

            recentre = false;
            bool clamp, quiet;
            Vector3 vOut = ExitVelocity(c, entry, exit, v,
                out clamp, out quiet);
            Portals.ShoveAside(exit, movers, v.magnitude);
            CarryAll(WeaponFramework.Players.Bodies(c), hip, entry, exit, vOut, clamp);
            if (recentre)
            {
                Vector3 head = WeaponFramework.Players.Center(c);
                head.x = 0f;
                Vector3 pull = - exit.Tangent * Vector3.Dot(head - exit.Centre, exit.Tangent);
                foreach (Rigidbody r in WeaponFramework.Players.Bodies(c)) if (r != null) r.position += pull;
                recentre = false;
            }
            rootsIn.Add(Key(c, exit));
            cooldown[c] = Time.time + ReentryDelay(vOut);

            PortalApi.PlayerExited(c);
            if (PortalBullets.Bench) Plugin.Log.LogInfo("Portal: P" + (c.playerID + 1)
                + " through " + (entry.Orange ? "orange" : "blue")
                + ", speed " + v.magnitude.ToString("0.0") + " -> " + vOut.magnitude.ToString("0.0")
                + (clamp ? " (clamped)" : "") + (Resting(c, exit) ? " (lifted out)" : ""));
            Portals.Whoosh(entry, exit);
            // A quick second pass plays no sound.
            if (!quiet) PortalSounds.Pass(c, c, 1f);
        }

        private void TryLoose(Rigidbody rb)
        {
            Vector3 v = rb.velocity;
            v.x = 0f;
            Vector3 at = rb.worldCenterOfMass;
            at.x = 0f;
            Portal entry = Entering(at, v, Extents(rb), rb.GetInstanceID(), rb.mass, rb, rb);
            if (entry == null) return;
            Portal exit = entry.Partner;
            bool clamp, quiet;
            Vector3 vOut = ExitVelocity(rb, entry, exit, v,
                out clamp, out quiet);
            Portals.ShoveAside(exit, movers, v.magnitude);
            oneBody[0] = rb;
            CarryAll(oneBody, rb, entry, exit, vOut, clamp);
            rootsIn.Add(Key(rb, exit));
            cooldown[rb] = Time.time + ReentryDelay(vOut);
            PortalApi.ObjectPassed(rb.gameObject);
            if (PortalBullets.Bench) Plugin.Log.LogInfo("Portal: " + rb.name
                + " through " + (entry.Orange ? "orange" : "blue")
                + ", speed " + v.magnitude.ToString("0.0") + " -> " + vOut.magnitude.ToString("0.0")
                + (Resting(rb, exit) ? " (lifted out)" : ""));
            Portals.Whoosh(entry, exit);
            if (!quiet) PortalSounds.Pass(PortalSounds.AnyVoice(), rb, 0.5f);
        }

        // Every free body, found by excluding what the game already manages:
        // kinematic and jointed bodies, what the portals carry, players' bodies,
        // ray-cast weapons and projectiles.
        private static Rigidbody[] Loose()
        {
            List<Rigidbody> list = new List<Rigidbody>();
            foreach (Rigidbody rb in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
            {
                if (rb.isKinematic) continue;
                if (rb.GetComponent<Joint>() != null) continue;
                if (Portals.Carries(rb)) continue;
                if (rb.transform.root.GetComponent<Controller>() != null) continue;
                if (rb.GetComponent<RayCastForward>() != null) continue;
                if (rb.GetComponent<WeaponFramework.Projectile>() != null) continue;
                list.Add(rb);
            }
            return list.ToArray();
        }

        private static Vector3 Extents(Rigidbody rb)
        {
            bool any = false;
            Bounds b = new Bounds(rb.worldCenterOfMass, Vector3.zero);
            foreach (Collider c in rb.GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger) continue;
                if (c.attachedRigidbody != rb) continue;
                if (!any) { b = c.bounds; any = true; }
                else b.Encapsulate(c.bounds);
            }
            return any ? b.extents : new Vector3(0.2f, 0.2f, 0.2f);
        }

        // The speed a body leaves with. Three quick slow passes from floor to
        // floor rest it on the exit and lift it out; floor to ceiling is a
        // loop, whose speed may only build up slowly and is capped; anything
        // else is capped at the fling speed. Every exit leaves the plane at
        // 1.5 or more.
        private Vector3 ExitVelocity(UnityEngine.Object o, Portal p, Portal q, Vector3 vIn,
            out bool clamp, out bool quiet)
        {
            Track t = TrackOf(o);
            Vector3 v = Portals.Turn(p, q) * vIn;
            float speed = v.magnitude;
            bool floorToFloor = p.Normal.y > 0.7f && q.Normal.y > 0.7f;
            bool floorToCeiling = p.Normal.y > 0.7f && q.Normal.y < -0.7f;
            float now = Time.time;
            quiet = now - t.LastPass < 0.45f;
            // Floor-to-floor passes under speed 14 within 1.2 s of the previous pass count up; any
            // other pass resets the count to one for a floor-to-floor pass and to zero otherwise.
            if (floorToFloor && speed < 14f && now - t.LastPass < 1.2f) t.FloorLoops++;
            else t.FloorLoops = floorToFloor ? 1 : 0;
            t.LastPass = now;
            // On the third quick slow floor-to-floor pass the body rests on the exit: it leaves at
            // 4.5 straight out with a sideways part of at most 1.5, and that exit is skipped until
            // UpdateRest sees it leave the area.
            if (floorToFloor && t.FloorLoops >= 3)
            {
                t.Rest = q;
                t.FloorLoops = 0;
                clamp = true;
                Vector3 side = q.Tangent * Mathf.Clamp(Vector3.Dot(v, q.Tangent) * 0.3f, -1.5f, 1.5f);
                return q.Normal * 4.5f + side;
            }
            if (floorToCeiling)
            {
                t.FallUntil = now + 2.5f;
                // The floor-to-ceiling speed may grow by at most four per second of the gap since
                // the last loop, so a loop 0.5 s after the previous one can leave at most two
                // faster; a gap over LoopGap starts a new loop run instead.
                float gap = now - t.LastLoop;
                if (gap > LoopGap) t.LoopStart = now;
                else speed = Mathf.Min(speed, t.Speed + LoopRamp * gap);
                speed = Mathf.Min(LoopCap, speed);
                t.Speed = speed;
                t.LastLoop = now;
                Controller c = o as Controller;
                // Without sideways input, or for a body that isn't a player, the sideways motion
                // is dropped so repeated loops stay on one line; TryPlayer then moves the player
                // back onto the exit's middle.
                if (c == null || c.PlayerActions == null || Mathf.Abs(c.PlayerActions.Movement.X) <= 0.3f)
                {
                    recentre = true;
                    v -= q.Tangent * Vector3.Dot(v, q.Tangent);
                }
            }
            else if (speed > FlingCap) speed = FlingCap;
            if (v.sqrMagnitude > 1e-06f) v = v.normalized * speed;
            float outward = Vector3.Dot(v, q.Normal);
            // The outward part is raised to 1.5 at least, so a body leaving almost along the
            // plane, e.g. at 0.2 outward, gets 1.3 added along the exit normal and cannot sink
            // straight back in.
            if (outward < 1.5f) v += q.Normal * (1.5f - outward);
            // Clamp here means a fast exit; CarryAll pushes the bodies clear of the exit plane
            // only when this is set or when the body is lifted out.
            clamp = v.magnitude > FastExit;
            return v;
        }

        // Moves every body through the link, turns its motion with it and gives
        // the group the exit speed. A clamped exit pushes the group clear of the
        // plane, no further than the room in front of the exit allows.
        private void CarryAll(Rigidbody[] bodies, Rigidbody centre, Portal p, Portal q, Vector3 vOut, bool clamp)
        {
            Quaternion turn = Portals.Turn(p, q);
            Vector3 vCentre = centre != null ? turn * centre.velocity : Vector3.zero;
            vCentre.x = 0f;
            float near = float.MaxValue, far = float.MinValue;
            foreach (Rigidbody r in bodies)
            {
                if (r == null) continue;
                r.position = q.Centre + turn * (r.position - p.Centre);
                r.rotation = turn * r.rotation;
                float d = Vector3.Dot(r.position - q.Centre, q.Normal);
                // A body's reach past its centre counts no more than LoopGap, so one large
                // collider cannot make the push clear of the exit plane huge.
                float reach = Mathf.Min(Radius(r), LoopGap);
                near = Mathf.Min(near, d - reach);
                far = Mathf.Max(far, d + reach);
                if (!r.isKinematic)
                {
                    // Each body keeps its motion relative to the centre body and the group as a
                    // whole takes vOut, so a ragdoll keeps its shape; kinematic bodies are only
                    // moved.
                    r.velocity = turn * r.velocity - vCentre + vOut;
                    r.angularVelocity = turn * r.angularVelocity;
                }
            }
            if (clamp && near < 0.05f)
            {
                float push = 0.05f - near;
                RaycastHit hit;
                // The push is cut short before any surface in front of the exit other than the
                // portal's own, leaving 0.2 of room beyond the group's far side, and never goes
                // below zero.
                if (Portals.SurfaceRay(q.Centre + q.Normal * 0.05f, q.Normal, out hit, far + push + 0.5f)
                    && !q.Surfaces.Contains(hit.collider))
                    push = Mathf.Max(0f, Mathf.Min(push, hit.distance - 0.2f - Mathf.Max(0f, far)));
                foreach (Rigidbody r in bodies) if (r != null) r.position += q.Normal * push;
            }
            foreach (Rigidbody r in bodies)
                if (r != null && Vector3.Dot(r.position - q.Centre, q.Normal) < LoopGap) engaged.Add(Key(r, q));
        }

        // Players fast from a recent pass get continuous collision detection,
        // and are braked before any wall that isn't a portal.
        private void Speedy()
        {
            foreach (Controller c in WeaponFramework.Players.Alive)
            {
                Track t;
                // Only players who passed within the last three seconds are braked or switched.
                if (!tracks.TryGetValue(c, out t) || Time.time - t.LastPass > 3f) continue;
                Rigidbody hip = WeaponFramework.Players.Hip(c);
                if (hip == null) continue;
                Vector3 v = hip.velocity;
                v.x = 0f;
                float sp = v.magnitude;
                // Every half goes, not just the hip.
                Rigidbody[] bodies = WeaponFramework.Players.Bodies(c);
                foreach (Rigidbody r in bodies)
                {
                    // Bodies go to continuous detection above speed 22 and are put back below 10
                    // (squared speed 100), so the mode does not flip at one speed.
                    if (r == null || sp <= 22f || ccd.ContainsKey(r)) continue;
                    ccd[r] = r.collisionDetectionMode;
                    r.collisionDetectionMode = CollisionDetectionMode.Continuous;
                }
                // Above 15 and outside any mouth, a surface ahead within three ticks of travel
                // plus 1.8 brakes every body to speed 15 unless the hit lies on a portal being
                // entered; the factor 15/sp is below one there.
                if (sp <= 15f) continue;
                bool inMouth = false;
                foreach (Portal op in Portals.Open) if (op != null && rootsIn.Contains(Key(c, op))) inMouth = true;
                if (inMouth) continue;
                Vector3 pos = hip.worldCenterOfMass;
                pos.x = 0f;
                RaycastHit hit;
                if (! Portals.SurfaceRay(pos, v / sp, out hit, sp * Time.fixedDeltaTime * 3f + 1.8f))
                    continue;
                if (IntoPortal(hit.point, v)) continue;
                float f = 15f / sp;
                foreach (Rigidbody r in bodies) if (r != null && !r.isKinematic) r.velocity *= f;
                if (PortalBullets.Bench) Plugin.Log.LogInfo("Portal: P" + (c.playerID + 1)
                    + " braked from " + sp.ToString("0") + " before " + hit.collider.name);
            }
            // Back to the mode the game set, once the body is slow again or gone.
            ccdDrop.Clear();
            foreach (KeyValuePair<Rigidbody, CollisionDetectionMode> kv in ccd)
                if (kv.Key == null || kv.Key.velocity.sqrMagnitude < 100f) ccdDrop.Add(kv.Key);
            foreach (Rigidbody r in ccdDrop)
            {
                if (r != null) r.collisionDetectionMode = ccd[r];
                ccd.Remove(r);
            }
        }
    }
}
