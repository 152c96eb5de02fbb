/*
 * Each LateUpdate drops entries for destroyed or dead players, then, outside network matches,
 * works out a speed for every living player. While a loop runs, the loop speed is used; during a
 * fall, the hip's y-z velocity is used. That speed becomes an eased blur level, roar strength and
 * speed factor. A player's Blur is built lazily, only once there is something to show. Apply turns
 * it into roar volume and pitch, trailing copies of the character's strokes and streaking speed
 * lines.
 */
using System.Collections.Generic;
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // Out of the seam at speed: the character smears with motion blur, streak lines rush past,
    // and a long run rides a roar. One blur per player, dropped once it has faded back to zero.
    internal sealed class PortalFall : MonoBehaviour
    {
        /// <summary>
        /// The blur level goes from 0 at speed 20 to 1 at 66. The roar starts 5 seconds into a loop
        /// and takes 3 more to reach full. SpeedK reaches 1 at speed 70.
        /// </summary>
        private const float Start = 20f, Full = 66f;
        private const float RoarAfter = 5f, RoarFade = 3f;
        private const int Copies = 4;
        private const float LoopTop = 70f;

        /// <summary>
        /// Copy holds Copies renderers for each Src entry, in the same order, and Apply walks both
        /// with one running index.
        /// </summary>
        private sealed class Blur
        {
            public AudioSource Roar;
            public ParticleSystem Lines;
            public readonly List<LineRenderer> Src = new List<LineRenderer>();
            public readonly List<LineRenderer> Copy = new List<LineRenderer>();
            public float Level, Roar01, SpeedK;
            public Vector3 Dir = Vector3.down;
        }

        private readonly Dictionary<Controller, Blur> fx = new Dictionary<Controller, Blur>();
        /// <summary>
        /// Dead entries are gathered here first because the dictionary cannot be changed while it
        /// is being enumerated.
        /// </summary>
        private readonly List<Controller> gone = new List<Controller>();
        private static Material lineMat;

        private void LateUpdate()
        {
            gone.Clear();
            foreach (var e in fx) if (e.Key == null || Players.IsDead(e.Key)) gone.Add(e.Key);
            foreach (var c in gone) { Kill(fx[c]); fx.Remove(c); }

            // The blur is only drawn outside network matches.
            if (MatchmakingHandler.IsNetworkMatch) return;
            foreach (Controller c in Players.Alive)
            {
                var hip = Players.Hip(c);
                Vector3 v = hip != null ? hip.velocity : Vector3.zero;
                v.x = 0f;
                float loop = PortalRunner.LoopTime(c);
                // A player with no loop and no reported fall gets speed 0, which lets an existing
                // blur fade out.
                float spd = loop > 0f ? PortalRunner.LoopSpeed(c)
                    : PortalRunner.FallSpeed(c) > 0f ? v.magnitude : 0f;
                float t = Mathf.Clamp01((spd - Start) / (Full - Start));
                // Smoothstep: speed 43 gives a linear 0.5, which stays 0.5, while speed 31.5 gives
                // 0.25, which becomes about 0.156.
                t = t * t * (3f - 2f * t);
                // At 6.5 seconds into a loop, ride is (6.5 − 5) / 3 = 0.5.
                float ride = loop > RoarAfter ? Mathf.Clamp01((loop - RoarAfter) / RoarFade) : 0f;
                if (!fx.TryGetValue(c, out var f))
                {
                    if (t <= 0f && ride <= 0f) continue;
                    fx[c] = f = Make(c);
                }
                float dt = Time.unscaledDeltaTime;
                // Level rises at 1.5 per second and falls at 0.8. The roar jumps straight up to
                // ride but decays at 0.8 per second. A speed of 40 aims SpeedK at (40 − 10) / 60 =
                // 0.5.
                f.Level = Mathf.MoveTowards(f.Level, t, dt * (t > f.Level ? 1.5f : 0.8f));
                f.Roar01 = ride > f.Roar01 ? ride : Mathf.MoveTowards(f.Roar01, ride, dt * 0.8f);
                f.SpeedK = Mathf.MoveTowards(f.SpeedK, Mathf.Clamp01((spd - 10f) / (LoopTop - 10f)), dt * 1.5f);
                // Below 2 units per second, the previous direction is kept.
                if (v.sqrMagnitude > 4f) f.Dir = v.normalized;
                Apply(c, f, v.magnitude);
                if (f.Level <= 0f && f.Roar01 <= 0f) { Kill(f); fx.Remove(c); }
            }
        }

        private Blur Make(Controller c)
        {
            var f = new Blur();
            Color colour = Players.ColorOf(c);
            // The holder carries the roar and parents every copy and the speed lines.
            var holder = new GameObject("Arsenal portal fall P" + (c.playerID + 1));
            holder.transform.SetParent(transform, false);
            f.Roar = holder.AddComponent<AudioSource>();
            // Snd.JetLoop is the fallback clip; the source plays from the start at volume 0 and
            // Apply raises it.
            f.Roar.clip = PortalSounds.Pick("portal_fall_roar", Snd.JetLoop);
            f.Roar.loop = true;
            f.Roar.playOnAwake = false;
            f.Roar.spatialBlend = 0f;
            f.Roar.volume = 0f;
            f.Roar.Play();

            if (lineMat == null)
                lineMat = new Material(Shader.Find("Sprites/Default")) { name = "Arsenal portal blur" };
            // Only the LineRenderers that already make up the character are copied: nothing
            // invented, and the character's own strokes are what the blur smears.
            foreach (var r in c.GetComponentsInChildren<LineRenderer>())
            {
                // Strokes with fewer than two points are skipped; every kept stroke gets Copies
                // disabled world-space copies, with width settings copied once here.
                if (r.positionCount < 2) continue;
                f.Src.Add(r);
                for (int i = 0; i < Copies; i++)
                {
                    var go = new GameObject("blur");
                    go.transform.SetParent(holder.transform, false);
                    go.layer = r.gameObject.layer;
                    var lr = go.AddComponent<LineRenderer>();
                    lr.useWorldSpace = true;
                    lr.sharedMaterial = lineMat;
                    lr.widthCurve = r.widthCurve;
                    lr.widthMultiplier = r.widthMultiplier;
                    lr.numCapVertices = r.numCapVertices;
                    lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    lr.receiveShadows = false;
                    lr.sortingLayerID = r.sortingLayerID;
                    // One sorting order below the source, so each copy draws behind its stroke.
                    lr.sortingOrder = r.sortingOrder - 1;
                    lr.enabled = false;
                    f.Copy.Add(lr);
                }
            }

            var lh = new GameObject("speed lines");
            lh.transform.SetParent(holder.transform, false);
            var ps = lh.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before it is configured; emission starts at 0 and
            // Apply sets it from the blur level.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.loop = true;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.12f, 0.2f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0);
            m.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.09f);
            m.startColor = Color.Lerp(colour, Color.white, 0.6f);
            m.maxParticles = 60;
            m.simulationSpace = ParticleSystemSimulationSpace.Local;
            var e = ps.emission;
            e.rateOverTime = 0;
            var s = ps.shape;
            s.enabled = true;
            s.shapeType = ParticleSystemShapeType.Box;
            s.box = new Vector3(0.1f, 3.2f, 2.4f);
            // Local +y is turned against the fall in Apply, so the lines rush past opposite the motion.
            var v = ps.velocityOverLifetime;
            v.enabled = true;
            v.space = ParticleSystemSimulationSpace.Local;
            v.x = new ParticleSystem.MinMaxCurve(0);
            v.y = new ParticleSystem.MinMaxCurve(28f, 40f);
            v.z = new ParticleSystem.MinMaxCurve(0);
            var co = ps.colorOverLifetime;
            co.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(0.7f, 0.3f), new GradientAlphaKey(0, 1) });
            co.color = g;
            var pr = lh.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Stretch;
            pr.velocityScale = 0.06f;
            pr.lengthScale = 2f;
            pr.sharedMaterial = lineMat;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
            f.Lines = ps;
            return f;
        }

        private void Apply(Controller c, Blur f, float speed)
        {
            float k = f.Level;
            // Volume is 0 while time is stopped. Otherwise, with Roar01 at 1 and SpeedK at 0.5, it
            // is 0.55 × (0.35 + 0.325) ≈ 0.371. Pitch runs from 0.75 to 1.3 with SpeedK.
            f.Roar.volume = Time.timeScale < 0.05f ? 0f
                : 0.55f * f.Roar01 * (0.35f + 0.65f * f.SpeedK);
            f.Roar.pitch = 0.75f + 0.55f * f.SpeedK;

            Color colour = Players.ColorOf(c);
            // At full level, copies trail at 0.42, 0.84, 1.26 and 1.68 units behind the stroke.
            float off = Mathf.Lerp(0.15f, 0.42f, k);
            int ci = 0;
            // Each copy trails its source stroke further back along the fall, and fainter.
            foreach (var src in f.Src)
            {
                bool on = src != null && src.enabled && src.positionCount >= 2;
                int n = on ? src.positionCount : 0;
                for (int i = 0; i < Copies; i++)
                {
                    var lr = f.Copy[ci++];
                    // A missing, disabled or too-short source, or a level of 0.02 or less, hides
                    // that stroke's copies; ci still advances past them to keep the lists aligned.
                    if (!on || k <= 0.02f) { if (lr.enabled) lr.enabled = false; continue; }
                    lr.enabled = true;
                    lr.positionCount = n;
                    Vector3 shift = -f.Dir * off * (i + 1);
                    for (int j = 0; j < n; j++)
                    {
                        // The copies use world space, so local-space points are converted first.
                        Vector3 at = src.useWorldSpace ? src.GetPosition(j)
                            : src.transform.TransformPoint(src.GetPosition(j));
                        lr.SetPosition(j, at + shift);
                    }
                    // At full level, alpha steps 0.5, 0.375, 0.25 and 0.125 from the nearest copy
                    // to the furthest.
                    Color cc = colour;
                    cc.a = 0.5f * k * (1f - i / (float)Copies);   // trailing copies read as the blur falling away
                    lr.startColor = lr.endColor = cc;
                }
            }

            if (f.Lines != null)
            {
                Vector3 mid = Players.Center(c);
                mid.x = -0.3f;
                f.Lines.transform.position = mid;
                // Local z faces world +x and local y faces against Dir, matching the +y velocity
                // set in Make; emission then scales up to 120 per second with level.
                f.Lines.transform.rotation = Quaternion.LookRotation(Vector3.right, -f.Dir);
                var e = f.Lines.emission;
                e.rateOverTime = 120f * k;
            }
        }

        private static void Kill(Blur f)
        {
            // Destroying the roar's GameObject destroys the holder, and with it the copies and
            // speed lines.
            if (f.Roar != null) Destroy(f.Roar.gameObject);
        }
    }
}
