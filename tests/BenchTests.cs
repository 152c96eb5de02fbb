using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using WeaponFramework;
using Xunit;

namespace Arsenal.Tests
{
    // ARSENAL_BENCH and the pictures' caches are fixed for a process, so those runs start the built example anew.
    public sealed class BenchTests : HostTest, IDisposable
    {
        private readonly HostFixture fixture;
        private readonly string dir = Folder();
        public BenchTests(HostFixture f) : base(f) { fixture = f; }

        public void Dispose() => Directory.Delete(dir, true);

        // A fresh working folder whose BepInEx/config/Arsenal is a copy of the fixture's player files.
        private static string Folder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "arsenal-fl-" + Guid.NewGuid().ToString("N"));
            string from = Path.Combine(HostFixture.Root, "config", "Arsenal");
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(dir, "BepInEx", "config", "Arsenal", Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            return dir;
        }

        // Runs the built example in dir with env=1, the script fed on standard input; `between` runs once every
        // line of `first` has been played, before the `then` lines. Returns what it printed.
        private static string Example(string dir, string env, string[] first, Action between = null, params string[] then)
        {
            var psi = new ProcessStartInfo("dotnet")
                { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
            psi.ArgumentList.Add("-");
            psi.Environment.Remove("ARSENAL_BENCH");
            psi.Environment.Remove("ARSENAL_NOPRIVATE");
            if (env != null) psi.Environment[env] = "1";
            var output = new StringBuilder();
            var played = new ManualResetEventSlim();
            using Process p = Process.Start(psi);
            p.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null) return;
                lock (output) output.AppendLine(e.Data);
                if (e.Data == "> state") played.Set();
            };
            p.BeginOutputReadLine();
            foreach (string line in first.Append("state")) p.StandardInput.WriteLine(line);
            Assert.True(played.Wait(120000), "the example never played the script: " + output);
            between?.Invoke();
            foreach (string line in then) p.StandardInput.WriteLine(line);
            p.StandardInput.Close();
            Assert.True(p.WaitForExit(120000));
            p.WaitForExit();
            return output.ToString();
        }

        // S2: with ARSENAL_BENCH=1 Arsenal-index.txt lists every weapon, the shader lines are logged, HoldProbe logs
        // the held railgun, BounceBench the burger pickup thrown up by a rocket as it falls, and PreviewHook opens
        // WF's weapon page on the row named in Arsenal-preview.txt.
        [Fact]
        public void BenchMode()
        {
            string output = Example(dir, "ARSENAL_BENCH",
                new[] { "give P1 arsenal.railgun", "wait 1.1", "give P1 RocketLauncher", "aim P1 1 0", "pickup arsenal.burger 6 -2.5", "wait 0.3", "attack P1", "wait 0.5" },
                () => File.WriteAllText(Path.Combine(dir, "BepInEx", "Arsenal-preview.txt"), "CONSUMABLES|BURGER"),
                "wait 2");
            Assert.Equal(WeaponRegistry.All.Select(w => w.Index + " " + w.Id), File.ReadAllLines(Path.Combine(dir, "BepInEx", "Arsenal-index.txt")));
            Assert.Contains("Shader Unlit/Transparent Cutout: True", output);
            Assert.Contains("Hold: P1 arsenal.railgun", output);
            Assert.Contains("Bounce: arsenal.burger", output);
            Assert.Contains("Preview: showing CONSUMABLES / BURGER", output);
        }

        // S2: without ARSENAL_BENCH there is no bench: no index file, no shader lines, no bench tools or their lines.
        [Fact]
        public void NoBenchWithoutTheVariable()
        {
            Run("give P1 arsenal.railgun", "wait 1.1");
            Assert.False(File.Exists(Path.Combine(HostFixture.Root, "Arsenal-index.txt")));
            Assert.DoesNotContain(fixture.StartLog, l => l.Contains("Shader "));
            Assert.DoesNotContain(All<UnityEngine.Transform>(), t => t.name.StartsWith("Arsenal PreviewHook") || t.name == "Arsenal HoldProbe" || t.name == "Arsenal BounceBench");
            Assert.False(Logged("Hold: "));
        }

        // P2: ARSENAL_NOPRIVATE=1 ignores the player's files: the pixel bow, the private warp pearl name and the
        // private-only shout are there without it and gone with it.
        [Fact]
        public void NoPrivateIgnoresThePlayersFiles()
        {
            File.AppendAllText(Path.Combine(dir, "BepInEx", "config", "Arsenal", "names.txt"), "warppearl=ENDER PEARL\n");
            string[] script = { "give P1 Bow", "give P2 arsenal.shout", "preview arsenal.warppearl" };
            string mine = Example(dir, null, script), none = Example(dir, "ARSENAL_NOPRIVATE", script);
            Assert.Contains("Pixel bow look on 13 Bow", mine);
            Assert.Contains("P2 holds arsenal.shout", mine);
            Assert.Contains(" ENDER PEARL.", mine);
            Assert.DoesNotContain("Pixel bow look", none);
            Assert.Contains("error: unknown weapon arsenal.shout", none);
            Assert.Contains(" WARP PEARL.", none);
        }
    }
}
