/*
 * Adds ambient effects to a portal. Add attaches this component and builds two looping particle
 * systems under the portal: a curtain of falling motes and a band of sparks, both drawn with one
 * shared soft-dot material. Update eases the hum's volume every frame and calls Tune every quarter
 * second of unscaled time. Tune creates the hum once a clip exists, aims its volume by the nearest
 * living player's distance, and lowers both emission rates as more portals open.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // A portal's ambience: motes drifting down the seam, sparks along the rim, and a looping hum
    // that swells as a player comes near. All of it thins out as more portals are open.
    internal sealed class PortalAmbience : MonoBehaviour
    {
        /// <summary>
        /// These are the per-second rates with six or fewer portals open; Tune multiplies them by a
        /// crowding factor.
        /// </summary>
        private const float MoteRate = 7f, SparkRate = 9f;
        /// <summary>
        /// The material and its dot texture are static, so every portal shares them; they are built
        /// on first use of Material.
        /// </summary>
        private static Material material;
        private static Texture2D dot;

        private ParticleSystem motes, sparks;
        /// <summary>
        /// Unscaled time of the next Tune; because it starts at 0, the first Update tunes at once.
        /// </summary>
        private float tuneAt;
        private AudioSource hum;
        private float humTarget;

        public static void Add(Portal p, float half, Color c)
        {
            var ambience = p.gameObject.AddComponent<PortalAmbience>();
            Color bright = Color.Lerp(c, Color.white, 0.3f);
            // Motes start high in a box that is thin along x and spans 1.8 times half along z,
            // then sink at 0.55 to 0.85 units per second with slight sideways drift.
            ambience.motes = Make(p.transform, "Motes", new Vector3(-0.4f, 0.95f, 0), new Vector3(0.05f, 0.6f, half * 1.8f),
                1.3f, new Vector2(0.07f, 0.15f), bright, 14, MoteRate);
            var vm = ambience.motes.velocityOverLifetime;
            vm.enabled = true;
            vm.space = ParticleSystemSimulationSpace.Local;
            vm.x = new ParticleSystem.MinMaxCurve(0);
            vm.y = new ParticleSystem.MinMaxCurve(-0.85f, -0.55f);
            vm.z = new ParticleSystem.MinMaxCurve(-0.12f, 0.12f);

            // Sparks hug the bottom edge, rise a little and scatter sideways faster than the
            // motes; they sit 55 percent toward white instead of 30.
            ambience.sparks = Make(p.transform, "Sparks", new Vector3(-0.4f, 0.06f, 0), new Vector3(0.02f, 0.04f, half * 1.9f),
                0.45f, new Vector2(0.04f, 0.08f), Color.Lerp(c, Color.white, 0.55f), 10, SparkRate);
            var vs = ambience.sparks.velocityOverLifetime;
            vs.enabled = true;
            vs.space = ParticleSystemSimulationSpace.Local;
            vs.x = new ParticleSystem.MinMaxCurve(0);
            vs.y = new ParticleSystem.MinMaxCurve(0f, 0.15f);
            vs.z = new ParticleSystem.MinMaxCurve(-0.45f, 0.45f);
        }

        private static ParticleSystem Make(Transform parent, string name, Vector3 at, Vector3 box,
            float life, Vector2 size, Color c, int max, float rate)
        {
            var go = new GameObject(name);
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            var p = go.AddComponent<ParticleSystem>();
            // The fresh system is stopped and cleared before its main module is edited, because
            // Unity will not change duration on a playing system; Play at the end starts it with
            // the final settings.
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = p.main;
            m.loop = true;
            m.duration = 1f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.8f, life);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0);
            m.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
            m.startColor = c;
            m.maxParticles = max;
            m.simulationSpace = ParticleSystemSimulationSpace.Local;
            m.gravityModifier = 0f;
            var e = p.emission;
            e.rateOverTime = rate;
            var s = p.shape;
            s.enabled = true;
            s.shapeType = ParticleSystemShapeType.Box;
            s.box = box;
            var co = p.colorOverLifetime;
            co.enabled = true;
            var g = new Gradient();
            // Alpha fades in to 0.85 over the first 35 percent of each particle's life and back to
            // 0 at its end, so no particle pops in or out.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(0.85f, 0.35f), new GradientAlphaKey(0, 1) });
            co.color = g;

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = Material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            p.Play();
            return p;
        }

        private static Material Material
        {
            get
            {
                if (material != null) return material;
                // Each texel's alpha is the square of one minus its distance from the centre of a
                // -1 to 1 square, clamped at 0. The texel at 16, 16 lies about 0.044 out and gets
                // about 0.91; the corners get 0.
                dot = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                var px = new Color[32 * 32];
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        float dx = ((x + 0.5f) / 32f) * 2f - 1f, dy = ((y + 0.5f) / 32f) * 2f - 1f;
                        float a = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                        px[y * 32 + x] = new Color(1f, 1f, 1f, a * a);
                    }
                dot.SetPixels(px);
                dot.Apply(false, false);
                material = new Material(Shader.Find("Particles/Alpha Blended") ?? Shader.Find("Sprites/Default"))
                    { mainTexture = dot, name = "Arsenal portal motes" };
                return material;
            }
        }

        private void Update()
        {
            // The ramp runs at 0.6 per second of unscaled time, so rising from 0 to the 0.22
            // maximum takes about 0.37 seconds.
            if (hum != null) hum.volume = Mathf.MoveTowards(hum.volume, humTarget, Time.unscaledDeltaTime * 0.6f);
            if (Time.unscaledTime < tuneAt) return;
            tuneAt = Time.unscaledTime + 0.25f;
            Tune();
        }

        private void Tune()
        {
            if (hum == null)
            {
                AudioClip clip = PortalSounds.Pick("portal_loop", null);
                if (clip != null)
                {
                    // With no clip, hum stays null and every later Tune tries again. The source is
                    // 2D because loudness is set by hand from distance.
                    hum = gameObject.AddComponent<AudioSource>();
                    hum.clip = clip;
                    hum.loop = true;
                    hum.playOnAwake = false;
                    hum.spatialBlend = 0f;
                    hum.volume = 0f;
                    // A random start within the first 90 percent of the clip keeps portals opened
                    // together from humming in step.
                    hum.time = Random.Range(0f, clip.length * 0.9f);
                    hum.Play();
                }
            }
            if (hum != null)
            {
                // Distance ignores x; with no living player, near stays 99 and the target becomes
                // 0.
                float near = 99f;
                Vector3 me = transform.position;
                foreach (Controller c in Players.Alive)
                {
                    Vector3 d = Players.Center(c) - me;
                    d.x = 0f;
                    near = Mathf.Min(near, d.magnitude);
                }
                // Full 0.22 within 1 unit, falling linearly to 0 at 5 units, and scaled by 4 over
                // the open count beyond four portals. For example, 3 units away with 8 open gives
                // 0.22 × 0.5 × 0.5 = 0.055.
                humTarget = 0.22f * Mathf.Clamp01(1f - (near - 1f) / 4f) * Mathf.Clamp01(4f / Mathf.Max(1, Portals.Open.Count));
            }
            // Emission stays full up to six open portals; at 12 it halves, to 3.5 motes and 4.5
            // sparks per second.
            float rate = Mathf.Clamp01(6f / Mathf.Max(1, Portals.Open.Count));
            if (motes != null) { var e = motes.emission; e.rateOverTime = MoteRate * rate; }
            if (sparks != null) { var e = sparks.emission; e.rateOverTime = SparkRate * rate; }
        }

        // The hum goes silent while time is stopped.
        private void LateUpdate()
        {
            // This runs after Update's easing, so the volume is held at 0 each frame and ramps
            // back up from 0 once time resumes.
            if (hum != null && Time.timeScale < 0.05f) hum.volume = 0f;
        }
    }
}
