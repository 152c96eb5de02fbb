/*
 * Mixes sounds into one mono sample buffer at 44100 Hz: Noise, Tone, Ring and Thump each add into
 * a time range, clipped at the buffer end, and return the instance for chaining. Clip then
 * saturates the whole buffer, normalizes it to a peak, fades the tail unless looping, and copies
 * it into a new AudioClip. Clip rewrites the buffer in place, so calling it a second time
 * processes samples that are already shaped.
 */
using System;
using UnityEngine;

namespace Arsenal
{
    // Tiny procedural synthesis: builds AudioClips in code so the sounds need
    // no asset files.
    internal sealed class Synth
    {
        public const int Rate = 44100;
        /// <summary>
        /// One fixed-seed generator is shared by all instances, so noise depends on the order of
        /// Noise calls across every Synth.
        /// </summary>
        private static readonly System.Random rng = new System.Random(1234);
        private readonly float[] buf;

        /// <summary>
        /// At least one sample is kept, so zero or negative lengths still give a valid buffer.
        /// </summary>
        public Synth(float seconds) { buf = new float[Mathf.Max(1, (int)(seconds * Rate))]; }

        public float Length { get { return buf.Length / (float)Rate; } }

        // Filtered noise sweep: cutoff glides from cutoff0 to cutoff1 (Hz).
        public Synth Noise(float start, float dur, float vol, float attack, float decay,
            float cutoff0, float cutoff1, float highpass = 0f)
        {
            float lp = 0f, prevIn = 0f, hp = 0f;
            int n0 = (int)(start * Rate), n1 = (int)(dur * Rate);
            for (int i = 0; i < n1 && n0 + i < buf.Length; i++)
            {
                float t = i / (float)Rate, u = i / (float)n1;
                float cutoff = Mathf.Lerp(cutoff0, cutoff1, u);
                // One-pole low-pass coefficient. At 1000 Hz, a = 1 - exp(-2π * 1000 / 44100) ≈
                // 0.133.
                float a = 1f - Mathf.Exp(-2f * Mathf.PI * cutoff / Rate);
                float x = (float)rng.NextDouble() * 2f - 1f;
                lp += a * (x - lp);
                float y = lp;
                if (highpass > 0f)
                {
                    // One-pole high-pass at `highpass` Hz.
                    float rc = 1f / (2f * Mathf.PI * highpass);
                    // kdt = rc / (rc + dt) is the one-pole high-pass coefficient; the filter state
                    // starts at zero for each call.
                    float kdt = rc / (rc + 1f / Rate);
                    hp = kdt * (hp + y - prevIn);
                    prevIn = y;
                    y = hp;
                }
                // Samples are added, not written, so overlapping layers sum; clipping is left to
                // Clip.
                buf[n0 + i] += y * vol * Env(t, attack, decay);
            }
            return this;
        }

        // Frequency-gliding tone. shape: 0 sine, 1 square, any other saw.
        // vibrato: depth of a fast sine pitch wobble.
        public Synth Tone(float start, float dur, float vol, float f0, float f1,
            float attack, float decay, int shape = 0, float vibrato = 0f)
        {
            double ph = 0.0;
            int n0 = (int)(start * Rate), n1 = (int)(dur * Rate);
            for (int i = 0; i < n1 && n0 + i < buf.Length; i++)
            {
                float t = i / (float)Rate, u = i / (float)n1;
                // The vibrato term varies the pitch at 40 rad/s, about 6.4 Hz, and 0 gives a
                // steady glide.
                float f = Mathf.Lerp(f0, f1, u) * (1f + vibrato * Mathf.Sin(t * 40f));
                ph += f / Rate;
                // The phase is kept in double so a long tone does not lose precision; only its
                // fraction in [0, 1) shapes the wave.
                float p = (float)(ph - Math.Floor(ph));
                float y;
                switch (shape)
                {
                    // A sine boosted 3x and clamped gives a square with softened edges.
                    case 1: y = Mathf.Clamp(Mathf.Sin(p * 2f * Mathf.PI) * 3f, -1f, 1f); break;
                    case 0: y = Mathf.Sin(p * 2f * Mathf.PI); break;
                    default: y = p * 2f - 1f; break;
                }
                buf[n0 + i] += y * vol * Env(t, attack, decay);
            }
            return this;
        }

        // A struck-metal ring: inharmonic partials of a base pitch, each decaying.
        public Synth Ring(float start, float dur, float vol, float baseHz, float decay)
        {
            // The partials are non-integer multiples; partial k gets volume vol / (k + 1.5), so
            // the last is vol / 5.5, and a decay shortened by 12% per step, so the last is 0.52x.
            float[] ratios = { 1f, 1.47f, 2.09f, 2.56f, 3.17f };
            for (int k = 0; k < ratios.Length; k++)
                Tone(start, dur, vol / (k + 1.5f), baseHz * ratios[k], baseHz * ratios[k] * 0.995f,
                    0.001f, decay * (1f - k * 0.12f));
            return this;
        }

        // Low sine thump.
        public Synth Thump(float start, float vol, float f0, float f1, float decay)
        {
            // The tone lasts five decay constants, by which point the envelope has fallen to e^-5,
            // about 0.7%.
            return Tone(start, decay * 5f, vol, f0, f1, 0.002f, decay);
        }

        public AudioClip Clip(string name, float peak = 0.9f, bool loop = false)
        {
            // Gentle tanh saturation keeps hard hits from clicking.
            float max = 1e-5f;
            // Pre-gain of 1.3 into tanh keeps every sample inside ±1 before normalization.
            for (int i = 0; i < buf.Length; i++)
            {
                buf[i] = (float)Math.Tanh(buf[i] * 1.3f);
                max = Mathf.Max(max, Mathf.Abs(buf[i]));
            }
            // max starts at 1e-5, so a silent buffer gives a finite scale rather than a division
            // by zero.
            float scale = peak / max;
            int fade = loop ? 0 : Mathf.Min(buf.Length, 200); // ~4.5 ms tail fade kills the click
            for (int i = 0; i < buf.Length; i++)
            {
                buf[i] *= scale;
                // The fade is linear: the last sample gets 1/200 of its level; a buffer shorter
                // than 200 samples is faded over its whole length.
                if (i >= buf.Length - fade) buf[i] *= (buf.Length - i) / (float)fade;
            }
            AudioClip clip = AudioClip.Create("Arsenal " + name, buf.Length, 1, Rate, false);
            clip.SetData(buf, 0);
            return clip;
        }

        private static float Env(float t, float attack, float decay)
        {
            // Linear rise over attack, then an exponential decay counted from the end of the
            // attack; a non-positive argument disables that stage.
            float a = attack > 0f ? Mathf.Clamp01(t / attack) : 1f;
            float d = decay > 0f ? Mathf.Exp(-Mathf.Max(0f, t - attack) / decay) : 1f;
            return a * d;
        }
    }
}
