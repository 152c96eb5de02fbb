using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Arsenal.Tests
{
    public sealed class PortalTests : HostTest, IDisposable
    {
        // The engine stand-in prints an exception thrown in a message (Update, FixedUpdate...) to Console.Error.
        private readonly StringWriter errors = new StringWriter();
        private readonly TextWriter stderr;

        public PortalTests(HostFixture f) : base(f)
        {
            stderr = Console.Error;
            Console.SetError(errors);
            File.Delete(CrateFile);
        }

        public void Dispose() { Console.SetError(stderr); }

        private void NoExceptions() => Assert.DoesNotContain("Exception", errors.ToString());

        private static string CrateFile => Path.Combine(HostFixture.Root, "Arsenal-crate.txt");

        // The portal component is internal to the plug-in: read through reflection.
        private static readonly Type PortalType = typeof(Arsenal.Plugin).Assembly.GetType("Arsenal.Portal");
        private static T Field<T>(Component p, string name) => (T)PortalType.GetField(name).GetValue(p);
        private static Vector3 At(Component p) => Field<Vector3>(p, "Centre");
        private static Vector3 Normal(Component p) => Field<Vector3>(p, "Normal");
        private static Component Partner(Component p) => (Component)PortalType.GetProperty("Partner").GetValue(p);
        private static List<Component> Mouths() => UnityEngine.Object.FindObjectsOfType(PortalType).Cast<Component>().ToList();
        private static Component Mouth(Controller owner, bool orange) =>
            Mouths().SingleOrDefault(p => Field<Controller>(p, "Owner") == owner && Field<bool>(p, "Orange") == orange);

        // P1's blue portal on the floor ahead (z about -0.8) and orange one on the wall (z = 12, facing -z).
        private void FloorAndWall()
        {
            Run("give P1 arsenal.portalgun", "aim P1 -1 1", "attack P1", "aim P1 0 1", "block P1", "wait 0.3");
        }

        // P2 walks onto the floor portal, falls in and comes out at the wall portal, with no exception.
        private void P2WalksThroughToTheWall()
        {
            Run("move P2 -0.5 1.5", "wait 1");
            Assert.True(PortalApi.LastExit(P2) > 0f);
            Assert.True(Centre(P2).z > 9f, "P2 at " + Centre(P2));
            NoExceptions();
        }

        private static void Near(float expected, float actual, float tolerance) =>
            Assert.True(Math.Abs(expected - actual) <= tolerance, "expected " + expected + " +- " + tolerance + ", got " + actual);

        private static Rigidbody TestCrate(float y, float z)
        {
            return UnityEngine.Object.FindObjectsOfType<Rigidbody>()
                .Where(r => r.name.StartsWith("Crate") && Math.Abs(r.position.z - z) < 0.3f).OrderBy(r => Math.Abs(r.position.y - y)).FirstOrDefault();
        }

        // Drops a test crate through the crate file the portal runner reads every half second.
        private Rigidbody DropCrate(float y, float z)
        {
            File.WriteAllText(CrateFile, z.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + y.ToString(System.Globalization.CultureInfo.InvariantCulture));
            for (int i = 0; i < 40 && File.Exists(CrateFile); i++) UnityEngine.Frames.Step();
            Assert.False(File.Exists(CrateFile));
            Rigidbody crate = TestCrate(y, z);
            Assert.NotNull(crate);
            return crate;
        }

        // arsenal.portalgun: attack puts a blue portal on the floor, block an orange one on the wall; they pair,
        // and P2 walking onto the floor portal falls in and comes out at the wall.
        [Fact]
        public void PortalGunPairsBlueAndOrangeAndAPlayerWalksThrough()
        {
            FloorAndWall();
            Component blue = Mouth(P1, false), orange = Mouth(P1, true);
            Assert.Equal(Vector3.up, Normal(blue));
            Near(0.02f, At(blue).y, 0.01f);
            Assert.Equal(Vector3.back, Normal(orange));
            Near(11.98f, At(orange).z, 0.01f);
            Assert.Same(orange, Partner(blue));
            Assert.Same(blue, Partner(orange));

            P2WalksThroughToTheWall();
        }

        // arsenal.portalgun rule: a tuft of grass in front of the exit is decor, as in placement, and blocks no pass.
        [Fact]
        public void DecorBeforeTheExitLetsAPlayerThrough()
        {
            FloorAndWall();
            Component orange = Mouth(P1, true);
            GameObject grass = new GameObject("Grass");
            grass.transform.SetParent(new GameObject("Scenery").transform, false);
            grass.transform.position = At(orange) + Normal(orange) * 0.3f;
            grass.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.2f);

            P2WalksThroughToTheWall();
        }

        // arsenal.portalgun rule: a shot where no mouth fits fizzles (the level's 1x1 crate is smaller than the
        // narrowest mouth on a body); a 2x2 crate carries the portal and moves it along.
        [Fact]
        public void NoMouthOnSmallFacesAndABigCrateCarriesItsPortal()
        {
            Run("give P1 arsenal.portalgun", "aim P1 -0.12 1", "attack P1", "wait 0.3");
            Assert.Empty(Mouths());

            GameObject big = UnityEngine.Object.Instantiate(GameManager.CratePrefab, new Vector3(0f, 1f, -7f), Quaternion.identity);
            big.transform.localScale = new Vector3(2f, 2f, 2f);
            Run("aim P1 0 -1", "wait 0.3", "attack P1", "wait 0.3");
            Component onCrate = Mouth(P1, false);
            Assert.NotNull(onCrate);
            Assert.Same(big.GetComponent<Rigidbody>(), Field<Rigidbody>(onCrate, "Host"));
            Near(-6f + 0.02f, At(onCrate).z, 0.01f);

            big.transform.position += new Vector3(0f, 0f, -2f);
            Run("wait 0.1");
            Near(-8f + 0.02f, At(onCrate).z, 0.05f);
            NoExceptions();
        }

        // arsenal.portalgun rule: a new shot of a colour closes the owner's older portal of that colour; another
        // player's portals are apart and do not pair with P1's.
        [Fact]
        public void NewShotReplacesTheOwnersOlderPortalOfThatColour()
        {
            FloorAndWall();
            Component firstBlue = Mouth(P1, false);
            Run("aim P1 0.3 1", "wait 0.3", "attack P1", "wait 0.3");
            Component blue = Mouth(P1, false);
            Assert.True(firstBlue == null, "the older blue portal is still open");
            Assert.Equal(Vector3.back, Normal(blue));
            Assert.Equal(2, Mouths().Count);

            Run("give P2 arsenal.portalgun", "aim P2 -1 -1", "block P2", "wait 0.3");
            Component p2Orange = Mouth(P2, true);
            Assert.NotNull(p2Orange);
            Assert.Null(Partner(p2Orange));
            Assert.Same(Mouth(P1, true), Partner(blue));
            NoExceptions();
        }

        // arsenal.portalgun (PortalRunner) rule: a crate falling into the floor portal leaves the wall portal with its
        // velocity turned from down to -z at the same speed; one falling beside the mouth lands on the floor.
        [Fact]
        public void LooseBodyCrossesWithItsVelocityTurned()
        {
            FloorAndWall();
            Component blue = Mouth(P1, false), orange = Mouth(P1, true);
            Rigidbody beside = DropCrate(3f, At(blue).z + 2.2f);
            Rigidbody crate = DropCrate(4f, At(blue).z);
            Vector3 before = crate.velocity;
            for (int i = 0; i < 100 && !PortalApi.PassedPortal(crate.gameObject); i++)
            {
                before = crate.velocity;
                UnityEngine.Frames.Step();
            }
            Assert.True(PortalApi.PassedPortal(crate.gameObject));
            Assert.True(before.y < -7f, "fell at " + before);
            Near(before.y, crate.velocity.z, 0.05f);
            Near(-9.81f * Time.fixedDeltaTime, crate.velocity.y, 0.05f);
            Near(At(orange).z, crate.position.z, 0.6f);
            Near(At(orange).y, crate.position.y, 1.45f);

            Run("wait 1");
            Assert.False(PortalApi.PassedPortal(beside.gameObject));
            Near(0.5f, beside.position.y, 0.1f);
            NoExceptions();
        }

        // arsenal.portalgun: a game bullet (RayCastForward) and a WF projectile shot down into the floor portal come
        // out of the wall portal high up, still at 45 degrees, and hit P2 from behind: pistol 25, harpoon 28.
        [Fact]
        public void BulletsAndProjectilesPassThrough()
        {
            Run("give P1 arsenal.portalgun", "aim P1 -1 1", "attack P1", "aim P1 0.6 1", "block P1", "wait 0.3");
            Run("give P1 Pistol", "aim P1 -1 1", "attack P1", "wait 0.5");
            Assert.Equal(100f - 25f, Health(P2));
            Run("give P1 arsenal.harpoon", "aim P1 -1 1", "attack P1", "wait 0.5");
            Assert.Equal(100f - 25f - 28f, Health(P2));
            Assert.True(PortalApi.PassedIds.Count >= 2);

            // A Sniper round (120 a second) fired up into a mouth under the ledge from z -4.2, where a step longer than
            // the patch's one-tick look-ahead carried it past the crossing into the ledge.
            Run("level", "give P1 arsenal.portalgun", "aim P1 0.55 -1", "attack P1", "aim P1 0.3 1", "block P1", "wait 0.4");
            int passed = PortalApi.PassedIds.Count;
            Run("give P1 Sniper", "move P1 -1 0.2", "wait 0.5", "aim P1 3.37 -4.37", "attack P1", "wait 0.5");
            Assert.Equal(passed + 1, PortalApi.PassedIds.Count);
            NoExceptions();
        }

        // arsenal.portalgun (Controller.Jump patch): a player in the air inside a wall portal's mouth can jump again.
        [Fact]
        public void PlayerInsideAMouthCanJumpInTheAir()
        {
            UnityEngine.Object.Destroy(All<Rigidbody>().Single(r => r.name == "Crate").gameObject);
            Run("give P1 arsenal.portalgun", "aim P1 -1 1", "attack P1", "aim P1 0.14 1", "block P1", "wait 0.3");
            Run("move P2 1 2.2", "wait 0.5");
            Near(1.36f, Centre(P2).y, 0.05f);
            CharacterInformation info = P2.GetComponent<CharacterInformation>();
            Run("jump P2", "wait 0.44");
            Assert.True(info.sinceGrounded > 0.1f);
            Run("jump P2");
            Assert.True(info.sinceJumped < 0.1f, "no second jump: " + info.sinceJumped);
            NoExceptions();
        }

        // M2 PortalApi: each pass is recorded (players' exits by time, objects by id) and a level load clears it.
        [Fact]
        public void PortalApiRecordsPassesUntilALevelLoads()
        {
            FloorAndWall();
            Assert.Equal(-1f, PortalApi.LastExit(P2));
            Rigidbody crate = DropCrate(4f, At(Mouth(P1, false)).z);
            Run("move P2 -0.5 1.5");
            float exit = PortalApi.LastExit(P2);
            Assert.True(exit > 0f && exit <= Time.unscaledTime);
            Assert.True(PortalApi.ExitedWithin(P2, 1.5f));
            Assert.Equal(-1f, PortalApi.LastExit(P1));
            Assert.True(PortalApi.PassedPortal(crate.gameObject));
            Assert.Contains(crate.gameObject.GetInstanceID(), PortalApi.PassedIds);
            Run("wait 2");
            Assert.False(PortalApi.ExitedWithin(P2, 1f));

            Run("level");
            Assert.Empty(PortalApi.PassedIds);
            NoExceptions();
        }

        // M3: the test-crate file in the BepInEx root spawns a crate at "z y" and "clear" takes the test crates away.
        [Fact]
        public void CrateFileSpawnsAndClearsTestCrates()
        {
            Run("give P1 arsenal.portalgun");
            int crates = All<Rigidbody>().Count(r => r.name.StartsWith("Crate"));
            Rigidbody crate = DropCrate(6f, 0f);
            Assert.True(Logged("Test crate at (0.00, 6.00, 0.00)"));
            Run("wait 1.5");
            Near(0.5f, crate.position.y, 0.1f);
            Assert.Equal(crates + 1, All<Rigidbody>().Count(r => r.name.StartsWith("Crate")));

            File.WriteAllText(CrateFile, "clear");
            Run("wait 1");
            Assert.True(crate == null);
            Assert.True(Logged("Test crates cleared."));
            Assert.Equal(crates, All<Rigidbody>().Count(r => r.name.StartsWith("Crate")));
            NoExceptions();
        }

        // M1 PORTAL STORM: registered from Plugin.Start; a round with it on opens 3 to 5 linked pairs in the main
        // camera's view; the round's end closes them.
        [Fact]
        public void PortalStormOpensLinkedPairsInViewForTheRound()
        {
            Assert.Contains(RoundModifiers.Modifier.All, m => m.Id == "PortalStorm" && m.Title == "PORTAL STORM");
            Assert.Contains("PortalStorm on", Run("round start PortalStorm"));
            List<Component> storm = Mouths();
            Assert.InRange(storm.Count, 6, 10);
            Assert.True(Logged("PORTAL STORM: " + storm.Count / 2 + " pairs"));
            Camera cam = Camera.main;
            foreach (Component p in storm)
            {
                Component other = Field<Component>(p, "Fixed");
                Assert.Contains(other, storm);
                Assert.Same(p, Field<Component>(other, "Fixed"));
                Assert.True(Vector3.Distance(At(p), At(other)) >= 6f);
                Assert.InRange(At(p).y, cam.transform.position.y - cam.orthographicSize, cam.transform.position.y + cam.orthographicSize);
                Assert.InRange(At(p).z, cam.transform.position.z - cam.orthographicSize * cam.aspect, cam.transform.position.z + cam.orthographicSize * cam.aspect);
            }
            Run("round end", "wait 0.1");
            Assert.Empty(Mouths());
            NoExceptions();
        }

        // M1: with ARSENAL_STORM=1 (read once, in Plugin.Start) PORTAL STORM is set to Always, so a round started
        // with no modifier named has it on. Run as the built example in a fresh process and folder.
        [Fact]
        public void StormVariableTurnsTheModifierOnForEveryRound()
        {
            string dir = Directory.CreateTempSubdirectory("arsenal-storm-").FullName;
            File.WriteAllLines(Path.Combine(dir, "script.txt"), new[] { "round start", "round end" });
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
            start.ArgumentList.Add("script.txt");
            start.Environment["ARSENAL_STORM"] = "1";
            string output;
            using (Process run = Process.Start(start))
            {
                var error = run.StandardError.ReadToEndAsync();
                output = run.StandardOutput.ReadToEnd();
                Assert.True(run.WaitForExit(60000));
                output += error.Result;
            }
            Directory.Delete(dir, true);
            Assert.Contains("round started, PortalStorm on", output);
            Assert.Matches("PORTAL STORM: [345] pairs", output);
            Assert.DoesNotContain("Exception", output);
        }

        // M1 rule: PORTAL STORM is offered only with an orthographic main camera.
        [Fact]
        public void PortalStormNeedsAnOrthographicCamera()
        {
            Camera.main.orthographic = false;
            Assert.Contains("PortalStorm not usable", Run("round start PortalStorm"));
            Assert.Empty(Mouths());
            Run("round end");
        }

        // PortalFall and the ghosts: P1 drops through a floor portal under a ceiling portal and loops; the fall
        // builds speed past 20 and the blur is made, all without an exception.
        [Fact]
        public void FloorToCeilingLoopBuildsTheFallBlur()
        {
            Run("give P1 arsenal.portalgun", "aim P1 -0.24 -0.97", "attack P1", "aim P1 0.48 -0.89", "block P1", "wait 0.3");
            Component blue = Mouth(P1, false), orange = Mouth(P1, true);
            Assert.Equal(Vector3.up, Normal(blue));
            Assert.Equal(Vector3.down, Normal(orange));
            Run("move P1 -1 1", "wait 5");
            Assert.True(PortalApi.ExitedWithin(P1, 0.5f));
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "Arsenal portal fall P1");
            NoExceptions();
        }
    }
}
