using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Arsenal.Tests
{
    // The host starts once per process (Harmony patches are process-wide); the player's own files
    // that the private weapons and looks need are written before it starts.
    public sealed class HostFixture
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "arsenal-tests-" + Environment.ProcessId, "BepInEx");
        public readonly Host Host;
        public readonly List<string> StartLog;

        public HostFixture()
        {
            string mine = Path.Combine(Root, "config", "Arsenal");
            Directory.CreateDirectory(Path.Combine(mine, "Sprites"));
            Directory.CreateDirectory(Path.Combine(mine, "Sounds"));
            File.WriteAllLines(Path.Combine(mine, "names.txt"), new[]
                { "# the player's own names", "tiersword=TIER SWORD", "shout=SHOUT", "armblades=ARM BLADES", "lockpistol=LOCK-ON PISTOL", "bubblegun=" });
            foreach (string s in new[] { "sword_tier0", "sword_tier1", "sword_tier2", "sword_tier3", "sword_tier4", "sword_tier5",
                "bow", "bow_pulling_0", "bow_pulling_1", "bow_pulling_2", "arrow", "shield", "apple", "cookie", "warp_pearl" })
                File.WriteAllBytes(Path.Combine(mine, "Sprites", s + ".png"), Files.Png(16, 16));
            // A picture twice as wide as it is high: a billboard keeps its shape.
            File.WriteAllBytes(Path.Combine(mine, "Sprites", "chicken.png"), Files.Png(32, 16));
            foreach (string s in new[] { "shout", "blades_slash", "lockpistol_shot", "bat_hit", "mc_pop", "shield_block" })
                File.WriteAllBytes(Path.Combine(mine, "Sounds", s + ".wav"), Files.Wav(16, 800));
            // Not 16-bit PCM: refused with a warning, the synthesized clip stays.
            File.WriteAllBytes(Path.Combine(mine, "Sounds", "beep.wav"), Files.Wav(8, 800));
            Host = Host.Start(Root);
            StartLog = Host.Log.ToList();
        }
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }

    // Each test gets a fresh level with P1 at z=-3 facing P2 at z=+3.
    [Collection("host")]
    public abstract class HostTest
    {
        protected readonly Host Host;
        protected Controller P1 => Host.P1;
        protected Controller P2 => Host.P2;

        protected HostTest(HostFixture f)
        {
            Host = f.Host;
            // The same random draws in every test, whichever tests ran before it.
            UnityEngine.Random.InitState(20261214);
            Host.NewLevel();
            Host.Log.Clear();
        }

        // Runs script lines; a line that answers with an error fails the test.
        protected string Run(params string[] lines)
        {
            string all = "";
            foreach (string line in lines)
            {
                string r = Host.Run(line);
                Assert.False(r.StartsWith("error"), line + " -> " + r);
                all += r + "\n";
            }
            return all;
        }

        protected static float Health(Controller c) => c.GetComponent<HealthHandler>().health;
        protected static bool Dead(Controller c) => c.GetComponent<CharacterInformation>().isDead;
        protected static Vector3 Centre(Controller c) => WeaponFramework.Players.Center(c);
        protected static Weapon Held(Controller c) => c.GetComponent<Fighting>().weapon;
        protected static T Behaviour<T>(Controller c) where T : Component => Held(c) != null ? Held(c).GetComponent<T>() : null;
        protected static int Ammo(Controller c) => HarmonyLib.AccessTools.FieldRefAccess<Fighting, int>("bulletsLeft")(c.GetComponent<Fighting>());
        protected bool Logged(string text) => Host.Log.Any(l => l.Contains(text));
        protected static List<T> All<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsOfType<T>().ToList();
    }

    // The player's own files, written by the tests: a PNG picture and a PCM WAV.
    public static class Files
    {
        // A square picture: an opaque diamond on a clear background.
        public static byte[] Png(int w, int h)
        {
            var raw = new MemoryStream();
            for (int y = 0; y < h; y++)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++)
                {
                    bool on = Math.Abs(x - w / 2) + Math.Abs(y - h / 2) < w / 2;
                    raw.Write(on ? new byte[] { 200, 120, 40, 255 } : new byte[] { 0, 0, 0, 0 });
                }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(png, "IHDR", Be(w).Concat(Be(h)).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static byte[] Be(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        private static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] t = System.Text.Encoding.ASCII.GetBytes(type);
            s.Write(Be(data.Length));
            s.Write(t);
            s.Write(data);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in t.Concat(data))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            s.Write(Be((int)~crc));
        }

        // A mono tone of n samples at 22050 Hz with the given sample size.
        public static byte[] Wav(int bits, int n)
        {
            int bytes = bits / 8;
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            w.Write("RIFF".ToCharArray()); w.Write(36 + n * bytes); w.Write("WAVE".ToCharArray());
            w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(22050);
            w.Write(22050 * bytes); w.Write((short)bytes); w.Write((short)bits);
            w.Write("data".ToCharArray()); w.Write(n * bytes);
            for (int i = 0; i < n; i++)
            {
                double v = Math.Sin(i * 0.2) * 0.5;
                if (bits == 16) w.Write((short)(v * 32767)); else w.Write((byte)(128 + v * 127));
            }
            return m.ToArray();
        }
    }
}
