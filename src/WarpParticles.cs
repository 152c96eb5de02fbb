/*
 * Emits warp flash particles from one lazily built world-space particle system. Burst reads System
 * first, which builds the system on first use and caches it in the static field; that same first
 * build sets pixel. Each of the count particles is emitted separately, with its own position on an
 * ellipse around centre, its own velocity, purple brightness, size and lifetime. When the
 * warp_particles sprite is present and at least twice as wide as it is tall, the system uses it as
 * a single-row sheet and larger sizes. Otherwise a plain 4x4 white texture is used.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // One particle system shared by every warp flash, so the emitter is never
    // someone's character.
    internal static class WarpParticles
    {
        /// <summary>
        /// This caps live particles across all bursts combined, since every burst uses the same
        /// system.
        /// </summary>
        const int Max = 160;
        static ParticleSystem system;

        public static void Burst(Vector3 centre, int count)
        {
            // System must be read before pixel, because pixel is only set during the first build.
            var ps = System;
            if (ps == null) return;
            for (int i = 0; i < count; i++)
            {
                var ring = Random.insideUnitCircle;
                // The scatter is an ellipse 2.2 units tall (y) and 1.3 units wide (z) around
                // centre.
                Vector3 at = Fx.Front(centre + new Vector3(0f, ring.y * 1.1f, ring.x * 0.65f));

                // heat scales red, green and blue together, so every particle is the same purple
                // hue at a brightness from 40% to 100%, with full alpha.
                float heat = Random.Range(0.4f, 1f);
                ps.Emit(new ParticleSystem.EmitParams
                {
                    position = at,
                    velocity = new Vector3(0f, ring.y * 0.5f + Random.Range(-0.15f, 0.45f), ring.x * 0.6f + Random.Range(-0.25f, 0.25f)),
                    startColor = new Color(0.9f * heat, 0.3f * heat, heat, 1f),
                    startSize = pixel ? Random.Range(0.2f, 0.32f) : Random.Range(0.07f, 0.13f),
                    startLifetime = Random.Range(0.5f, 0.9f),
                    randomSeed = (uint)Random.Range(1, int.MaxValue)
                }, 1);
            }
        }

        // Set once the sprite sheet has been looked up.
        static bool pixel;

        static ParticleSystem System
        {
            get
            {
                if (system != null) return system;

                // Self-contained, so the effect does not depend on the game's
                // particle prefabs.
                var go = new GameObject("Arsenal warp particles");
                // Keeping the object across scene loads keeps the cached system field valid.
                Object.DontDestroyOnLoad(go);

                var ps = go.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                main.loop = true;
                main.playOnAwake = false;
                main.maxParticles = Max;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.gravityModifier = 0f;
                main.startSpeed = 0f;

                var emission = ps.emission;
                // With emission and shape off and startSpeed 0, particles come only from Burst's
                // Emit calls and move only with the velocity given there.
                emission.enabled = false;
                var shape = ps.shape;
                shape.enabled = false;

                var limit = ps.limitVelocityOverLifetime;
                limit.enabled = true;
                // Particles faster than 0.25 are slowed toward that speed, losing 8% of the excess
                // each step.
                limit.limit = 0.25f;
                limit.dampen = 0.08f;

                // Pops on, lingers, then fades out over the second half of its life.
                var col = ps.colorOverLifetime;
                col.enabled = true;
                col.color = new Gradient
                {
                    colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    alphaKeys = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.45f), new GradientAlphaKey(0f, 1f) }
                };

                // The sheet is a single row (numTilesX); each particle takes a random
                // frame from it.
                var sprite = Private.Sprite("warp_particles");
                // For example, a 256×64 sprite qualifies and gives 4 tiles.
                pixel = sprite != null && sprite.width >= sprite.height * 2;
                if (pixel)
                {
                    var sheet = ps.textureSheetAnimation;
                    sheet.enabled = true;
                    // This is integer division, so a 200×64 sheet gives 3 tiles and the leftover
                    // columns are not used.
                    sheet.numTilesX = sprite.width / sprite.height;
                    sheet.numTilesY = 1;
                    sheet.animation = ParticleSystemAnimationType.WholeSheet;
                    // frameOverTime is 0, so each particle keeps its starting frame for its whole
                    // life.
                    sheet.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
                    sheet.startFrame = new ParticleSystem.MinMaxCurve(0f, 0.999f);
                }

                var r = go.GetComponent<ParticleSystemRenderer>();
                r.renderMode = ParticleSystemRenderMode.Billboard;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                // If the first shader is not found, Sprites/Default is used instead.
                var m = new Material(Shader.Find("Particles/Alpha Blended") ?? Shader.Find("Sprites/Default"))
                {
                    name = "Arsenal warp particles",
                    mainTexture = pixel ? sprite : Square
                };
                // Tinted down: the plain sheet is too bright and the flash was
                // reading as a white disc.
                if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                r.sharedMaterial = m;
                ps.Play();
                return system = ps;
            }
        }

        /// <summary>
        /// Each read builds a new texture. System reads it only once, when it builds without a
        /// sprite sheet.
        /// </summary>
        static Texture2D Square
        {
            get
            {
                var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                var px = new Color[16];
                for (int i = 0; i < 16; i++) px[i] = Color.white;
                t.SetPixels(px);
                t.Apply(false, false);
                return t;
            }
        }
    }
}
