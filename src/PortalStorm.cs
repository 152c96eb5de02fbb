/*
 * Adds a round modifier that scatters linked portal pairs over the visible level, hooked into the
 * Round Modifiers plugin at run time through reflection. Register hands Apply and Revert to that
 * plugin and installs Usable as its menu gate. Scan samples a grid over the orthographic camera's
 * view, ray-casts to nearby surfaces and keeps fitted spots that are spaced apart and away from
 * living players. Apply shuffles those cached spots, pairs far-apart ones, creates the portals and
 * links each to its partner. Apply calls Revert first, so a repeated Apply replaces the shared
 * list of portals rather than adding to it.
 */
using BepInEx;
using BepInEx.Bootstrap;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using WeaponFramework;
namespace Arsenal
{
    internal static class PortalStorm
    {
        /// <summary>
        /// Used three ways: as the id given to Extra.Add, as the Id searched for in Modifier.All,
        /// and as the key into Modes, so all three must match.
        /// </summary>
        public const string ModId = "PortalStorm";
        private const float Step = 1.25f;
        /// <summary>
        /// Together with both half-sizes this sets the minimum gap between spots: Apart + halfA +
        /// halfB - 2, so two spots of half 1 need 3 units between centres.
        /// </summary>
        private const float Apart = 3.0f;
        private const float PartnerApart = 6.0f;
        private const float SpawnClear = 3.5f;

        /// <summary>
        /// Returns quietly unless the Round Modifiers plugin is loaded under its id; every later
        /// lookup goes by type and member name, so a renamed one there ends registration silently
        /// or through the logged warning.
        /// </summary>
        public static void Register()
        {
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue("stickfight.roundmodifiers", out info) || info.Instance == null) return;
            Assembly asm = info.Instance.GetType().Assembly;
            Type extra = asm.GetType("RoundModifiers.Extra");
            MethodInfo add = extra != null ? extra.GetMethod("Add") : null;
            if (add == null) { Plugin.Log.LogInfo("Round Modifiers has no Extra.Add: no PORTAL STORM modifier."); return; }
            try
            {
                // Arguments are positional: id, display name, description, the Apply and Revert
                // callbacks, then two further values; a mismatch with Add's parameters makes
                // Invoke throw into the catch.
                add.Invoke(null, new object[] { ModId, "PORTAL STORM", "Portals everywhere. Which one goes where?",
                    (Action)Apply, (Action)Revert, false, null });
                Type modifier = asm.GetType("RoundModifiers.Modifier");
                System.Collections.IList modifiers = modifier != null
                    ? modifier.GetField("All", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) as System.Collections.IList : null;
                FieldInfo useGate = modifier != null ? modifier.GetField("CanUse") : null;
                FieldInfo idField = modifier != null ? modifier.GetField("Id") : null;
                // Only when all three lookups succeed does the entry whose Id is ModId get Usable
                // as its CanUse; otherwise it keeps its own gate.
                if (modifiers != null && useGate != null && idField != null)
                    foreach (object candidate in modifiers)
                        if ((string)idField.GetValue(candidate) == ModId)
                            useGate.SetValue(candidate, (Func<bool>)Usable);
                // Setting ARSENAL_STORM to 1 forces the mode to the member named Always, parsed
                // from the entry's own setting type, so no reference to that enum is needed.
                if (Environment.GetEnvironmentVariable("ARSENAL_STORM") == "1")
                {
                    Type roundMods = asm.GetType("RoundModifiers.Plugin");
                    System.Collections.IDictionary modes = roundMods != null
                        ? roundMods.GetField("Modes", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) as System.Collections.IDictionary : null;
                    BepInEx.Configuration.ConfigEntryBase mode = modes != null ? modes[ModId] as BepInEx.Configuration.ConfigEntryBase : null;
                    if (mode != null) mode.BoxedValue = Enum.Parse(mode.SettingType, "Always");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't add the PORTAL STORM modifier: " + e.Message); }
        }

        // The round modifiers menu asks this before it lists the modifier.
        private static bool Usable()
        {
            if (MatchmakingHandler.IsNetworkMatch) return false;
            // Always rescans, which also leaves a fresh cache for an Apply within the next second.
            Scan();
            return spots.Count >= 8;
        }

        /// <summary>
        /// One place a portal can sit, as fitted by TryFit or TryFitHost; Surfaces holds the
        /// colliders the fit collected, and Host is the moving body it rides, or null on static
        /// ground.
        /// </summary>
        private struct Spot
        {
            public Vector3 Centre, Normal, Tangent;
            public float Half;
            public List<Collider> Surfaces;
            public Rigidbody Host;
        }

        private static readonly List<Portal> made = new List<Portal>();
        private static List<Spot> spots;
        /// <summary>
        /// Starts far in the past, so Apply's age check reads as stale until the first Scan.
        /// </summary>
        private static float scannedAt = -100f;

        private static void Apply()
        {
            Revert();
            if (MatchmakingHandler.IsNetworkMatch) return;
            if (spots == null || Time.time - scannedAt > 1f) Scan();
            // Shuffle the spots so the pairing does not favour any part of the level.
            List<Spot> free = new List<Spot>(spots);
            for (int i = free.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                Spot t = free[i]; free[i] = free[j]; free[j] = t;
            }
            // Targets a third of the spots, kept between 3 and 5: 8 spots give 2, raised to 3; 18
            // give 6, cut to 5. Fewer pairs result when the list runs out first.
            int pairs = Mathf.Clamp(free.Count / 3, 3, 5);
            Color colour = Colour();
            int placed = 0, hosted = 0;
            // Since pairs is at least 3, this is always 2.
            int hostLimit = Mathf.Min(2, pairs);
            while (placed < pairs && free.Count >= 2)
            {
                Spot a = free[0]; free.RemoveAt(0);
                // At most two portals on moving platforms, so the stage keeps its own ways.
                if (a.Host != null && hosted >= hostLimit) continue;
                // full is true when taking a would use the last hosted slot, so its partner must
                // then be static. With hosted 0 and a hosted, full is false and b may ride another
                // body; with hosted 1 it is true.
                bool full = hosted + (a.Host != null ? 1 : 0) >= hostLimit;
                int partner = free.FindIndex(delegate (Spot s) {
                    return Vector3.Distance(s.Centre, a.Centre) >= PartnerApart
                        && (s.Host == null || (!full && s.Host != a.Host));
                });
                // A spot with no partner is dropped for this round, not put back.
                if (partner < 0) continue;
                Spot b = free[partner]; free.RemoveAt(partner);
                Portal pa = Portals.Create("Arsenal storm portal", a.Centre, a.Normal, a.Tangent, a.Half, a.Surfaces, a.Host, colour);
                Portal pb = Portals.Create("Arsenal storm portal", b.Centre, b.Normal, b.Tangent, b.Half, b.Surfaces, b.Host, colour);
                if (a.Host != null) hosted++;
                if (b.Host != null) hosted++;
                if (PortalBullets.Bench)
                    foreach (Spot s in new Spot[] { a, b })
                        if (s.Host != null)
                            Plugin.Log.LogInfo("PORTAL STORM: riding " + s.Host.name + " at " + s.Centre + " facing " + s.Normal);
                pa.Fixed = pb; pb.Fixed = pa;
                made.Add(pa); made.Add(pb);
                Blast.Ring(a.Centre, 1.2f, colour, 0.3f);
                Blast.Ring(b.Centre, 1.2f, colour, 0.3f);
                placed++;
            }
            Plugin.Log.LogInfo("PORTAL STORM: " + placed + " pairs from " + spots.Count + " spots (" + hosted + " on moving platforms).");
        }

        private static void Revert()
        {
            foreach (Portal p in made) if (p != null) UnityEngine.Object.Destroy(p.gameObject);
            made.Clear();
        }

        private static Color Colour()
        {
            // Hue comes from 0.14–0.45 or 0.72–1.0 with equal odds, so hues below 0.14 and between
            // 0.45 and 0.72 never appear; one colour serves every pair of a round.
            return Color.HSVToRGB(UnityEngine.Random.value < 0.5f ? UnityEngine.Random.Range(0.14f, 0.45f)
                                                                  : UnityEngine.Random.Range(0.72f, 1f), 0.85f, 1f);
        }

        private static void Scan()
        {
            float t0 = Time.realtimeSinceStartup;
            spots = new List<Spot>();
            // Cache and timestamp are reset before the camera check, so a failed scan leaves an
            // empty list that Apply reuses for a second.
            scannedAt = Time.time;
            Camera cam = Camera.main;
            if (cam == null || !cam.orthographic) return;
            // The view is taken as the y–z plane at x 0. Size 10 at 16:9 gives half-width about
            // 17.8 and a grid of 16 rows by 29 columns.
            float half = cam.orthographicSize, halfW = half * cam.aspect;
            Vector3 c = cam.transform.position;
            float minY = c.y - half, maxY = c.y + half, minZ = c.z - halfW, maxZ = c.z + halfW;
            List<Vector3> taken = new List<Vector3>();
            List<Vector3> players = new List<Vector3>();
            foreach (Controller p in Players.Alive) players.Add(Players.Center(p));
            Vector3[] dirs = { Vector3.down, Vector3.up, Vector3.forward, Vector3.back };
            for (float y = minY + 0.5f; y < maxY; y += Step)
                for (float z = minZ + 0.5f; z < maxZ; z += Step)
                {
                    Vector3 p = new Vector3(0f, y, z);
                    if (Physics.CheckSphere(p, 0.2f, Portals.SurfaceMask, QueryTriggerInteraction.Ignore)) continue;
                    for (int i = 0; i < dirs.Length; i++)
                    {
                        RaycastHit hit;
                        if (!Portals.SurfaceRay(p, dirs[i], out hit, 1.35f)) continue;
                        // Hits within 1.2 of an earlier one are skipped; hits are recorded before
                        // the renderer and fit checks, so rejected hits still block their
                        // neighbours.
                        if (Near(taken, hit.point, 1.2f)) continue;
                        taken.Add(hit.point);
                        if (hit.collider.GetComponentInChildren<Renderer>() == null) continue;
                        List<Collider> physical = new List<Collider>();
                        Vector3 centre, normal, tangent;
                        float spotHalf;
                        Rigidbody host = hit.collider.attachedRigidbody;
                        if (host != null && !Platform(host)) continue; // a thrown object, not a surface
                        bool fits = host != null
                            ? Portals.TryFitHost(hit, out centre, out normal, out tangent, out spotHalf, physical)
                            : Portals.TryFit(hit, out centre, out normal, out tangent, out spotHalf, physical);
                        if (!fits) continue;
                        // Fitting can move the centre, so it is checked against the view again.
                        if (centre.y < minY || centre.y > maxY || centre.z < minZ || centre.z > maxZ) continue;
                        bool clash = false;
                        foreach (Spot s in spots)
                            if (Vector3.Distance(s.Centre, centre) < Apart + s.Half + spotHalf - 2f) { clash = true; break; }
                        if (clash || Near(players, centre, SpawnClear)) continue;
                        spots.Add(new Spot { Centre = centre, Normal = normal, Tangent = tangent, Half = spotHalf, Surfaces = physical, Host = host });
                    }
                }
            if (PortalBullets.Bench) Plugin.Log.LogInfo("PORTAL STORM scan: " + spots.Count + " spots in "
                + ((Time.realtimeSinceStartup - t0) * 1000f).ToString("0") + " ms.");
        }
        // A drone, a lift, a ferris wheel car: something with a path and no gravity.
        private static bool Platform(Rigidbody rb)
        {
            return rb.isKinematic || rb.GetComponent<MoveAlongPathUsingForce>() != null;
        }

        private static bool Near(List<Vector3> list, Vector3 p, float d)
        {
            // Compares squared distances; a point exactly d away does not count as near.
            foreach (Vector3 q in list) if ((q - p).sqrMagnitude < d * d) return true;
            return false;
        }
    }
}
