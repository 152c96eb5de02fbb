/*
 * Turns WAV bytes into Unity AudioClips, either from a resource embedded in the assembly or from a
 * byte array given by the caller. Read walks the RIFF chunks for the format and sample data,
 * requires 16 bits per sample, and scales samples to floats in [-1, 1).
 */
using System;
using UnityEngine;

namespace Arsenal
{
    internal static class Recorded
    {
        public static AudioClip Load(string name)
        {
            try
            {
                using (var s = typeof(Recorded).Assembly.GetManifestResourceStream("Arsenal.sounds." + name + ".wav"))
                {
                    // A missing resource returns null without logging.
                    if (s == null) return null;
                    var b = new byte[s.Length];
                    int o = 0;
                    // Stream.Read may return fewer bytes than asked for, so it loops. A stream
                    // that ends early leaves the tail zeroed.
                    while (o < b.Length)
                    {
                        int n = s.Read(b, o, b.Length - o);
                        if (n <= 0) break;
                        o += n;
                    }
                    return Read(b, name);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't load the sound " + name + ": " + e.Message); return null; }
        }

        internal static AudioClip FromBytes(byte[] b, string name) { return Read(b, name); }

        private static AudioClip Read(byte[] b, string name)
        {
            // Parsing starts at 12, past the RIFF header and WAVE tag.
            int pos = 12, ch = 0, rate = 0, bits = 0, dataAt = -1, dataLen = 0;
            while (pos + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                // Offsets count from the chunk start: channels at 10, sample rate at 12 and bits
                // per sample at 22.
                if (id == "fmt ") { ch = BitConverter.ToUInt16(b, pos + 10); rate = BitConverter.ToInt32(b, pos + 12); bits = BitConverter.ToUInt16(b, pos + 22); }
                else if (id == "data") { dataAt = pos + 8; dataLen = Math.Min(size, b.Length - dataAt); break; }
                // Chunks are padded to an even length, hence the extra byte when size is odd.
                pos += 8 + size + (size & 1);
            }
            // Load catches this and returns null, while FromBytes lets it reach its caller.
            if (dataAt < 0 || bits != 16 || ch < 1) throw new Exception("expected a 16-bit PCM WAV");
            int n = dataLen / 2;
            var f = new float[n];
            for (int i = 0; i < n; i++) f[i] = BitConverter.ToInt16(b, dataAt + i * 2) / 32768f;
            // The clip length is in frames: 1000 bytes of stereo data give 500 samples and 250
            // frames.
            var c = AudioClip.Create("arsenal " + name, n / ch, ch, rate, false);
            c.SetData(f, 0);
            return c;
        }
    }
}
