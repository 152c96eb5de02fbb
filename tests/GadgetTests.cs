using System.Linq;
using UnityEngine;
using WeaponFramework;
using Xunit;

namespace Arsenal.Tests
{
    public sealed class GadgetTests : HostTest
    {
        public GadgetTests(HostFixture f) : base(f) { }

        // The live placed gadgets of one type (Sentry, Spring, Trap, Nest).
        private static Deployable[] Placed(string type) => All<Deployable>().Where(d => d.GetType().Name == type).ToArray();

        // arsenal.turret: the sentry fires rifle shots (14) at P2, then goes after 7 s.
        [Fact]
        public void TurretShootsTheEnemyForSevenSeconds()
        {
            Run("give P1 arsenal.turret", "attack P1", "wait 1.2");
            Assert.Single(Placed("Sentry"));
            float lost = 100f - Health(P2);
            Assert.True(lost > 0f && lost % 14f == 0f, "lost " + lost);
            Run("wait 6");
            Assert.Empty(Placed("Sentry"));
        }

        // arsenal.springpad: P2 walking onto the pad is flung up.
        [Fact]
        public void SpringPadFlingsWhoStepsOnIt()
        {
            Run("give P1 arsenal.springpad", "attack P1", "move P2 -1 1");
            Assert.True(Centre(P2).y > 6f, "P2 at " + Centre(P2));
        }

        // arsenal.beartrap: P2 walking in takes 18 and is held there for 2 s, then walks free.
        [Fact]
        public void BearTrapPinsAndHurtsTheFirstEnemy()
        {
            Run("give P1 arsenal.beartrap", "attack P1", "wait 0.9", "move P2 -1 0.9");
            Assert.Equal(82f, Health(P2), 3);
            float caught = Centre(P2).z;
            Run("move P2 1 1");
            Assert.InRange(Centre(P2).z, caught - 0.5f, caught + 0.5f);
            Run("move P2 1 1.5");
            Assert.True(Centre(P2).z > caught + 2f, "P2 at " + Centre(P2));
        }

        // arsenal.wallbuilder: a wall 2.6 high rises 1.3 ahead of P1, stands, and is gone after about 5.25 s.
        [Fact]
        public void WallRisesStandsAndSinks()
        {
            Run("give P1 arsenal.wallbuilder", "attack P1", "wait 0.3");
            GameObject wall = GameObject.Find("Built Wall");
            Assert.NotNull(wall);
            Assert.Equal(2.6f, wall.GetComponent<Collider>().bounds.max.y, 1);
            Assert.Equal(-1.7f, wall.transform.position.z, 1);
            Run("wait 4.5");
            Assert.True(wall != null);
            Run("wait 0.6");
            Assert.True(wall == null);
        }

        // arsenal.orbitallaser: nothing for 1.2 s, then the beam's first tick (21) and burning; standing in it kills.
        [Fact]
        public void OrbitalLaserStrikesAfterTheDelay()
        {
            Run("give P1 arsenal.orbitallaser", "attack P1", "wait 1.1");
            Assert.Equal(100f, Health(P2));
            Run("wait 0.1");
            Assert.Equal(79f, Health(P2), 3);
            Assert.True(Status.IsBurning(P2));
            Run("wait 1");
            Assert.True(Dead(P2));
        }

        // arsenal.snakenest: the nest by P1 hatches the game's snakes; they go for P2 and spare P1 (SnakeOwnerFix).
        [Fact]
        public void SnakeNestSnakesSpareTheOwner()
        {
            Run("give P1 arsenal.snakenest", "attack P1", "wait 1.3");
            Assert.Single(Placed("Nest"));
            Run("wait 4");
            Assert.True(All<SnakeAI>().Count > 0);
            Assert.True(Health(P2) < 100f);
            Assert.Equal(100f, Health(P1));
        }

        // arsenal.jetpack: held, it flies P1 up along the aim; after 4 s of burn it is dropped.
        [Fact]
        public void JetpackFliesUntilTheFuelRunsOut()
        {
            Run("give P1 arsenal.jetpack", "aim P1 0.5 1", "attack P1 hold 0.5");
            Assert.True(Centre(P1).y > 3f && Centre(P1).z > -2f, "P1 at " + Centre(P1));
            Run("attack P1 hold 3.3");
            Assert.NotNull(Held(P1));
            Run("attack P1 hold 0.3");
            Assert.Null(Held(P1));
        }

        // arsenal.gravitygun: with no prop in reach it grabs P2, and the next attack flings them (one charge used).
        [Fact]
        public void GravityGunGrabsAndFlingsAPlayer()
        {
            Run("give P1 arsenal.gravitygun", "attack P1", "wait 0.4");
            Assert.True(Centre(P2).z < 1f, "P2 at " + Centre(P2));
            Run("attack P1", "wait 0.3");
            Assert.True(Centre(P2).z > 4f, "P2 at " + Centre(P2));
            Assert.Equal(5, Ammo(P1));
        }

        // arsenal.gravitygun: P2 grabs the crate behind them, swings it over and launches it into P1 (45 x 0.5..1).
        [Fact]
        public void GravityGunThrownCrateHurts()
        {
            Run("give P2 arsenal.gravitygun", "aim P2 0 1", "attack P2", "wait 0.6", "aim P2 1 0", "wait 0.5",
                "aim P2 -0.2 -1", "wait 0.5", "attack P2", "wait 0.5");
            Assert.InRange(100f - Health(P1), 22.5f, 45f);
            Assert.True(GameObject.Find("Crate").transform.position.z < -5f);
        }

        // Owner limits (MaxPerOwner): a fourth spring pad removes P1's oldest, P2's pad does not count; a second
        // sentry replaces the first; a third bear trap removes the oldest of two.
        [Fact]
        public void PlacedGadgetsKeepTheOwnerLimit()
        {
            Run("give P1 arsenal.springpad", "attack P1", "wait 0.6");
            Deployable first = Placed("Spring")[0];
            Run("attack P1", "wait 0.6", "attack P1", "wait 0.6", "give P2 arsenal.springpad", "attack P2", "wait 0.1");
            Assert.Equal(4, Placed("Spring").Length);
            Run("give P1 arsenal.springpad", "attack P1", "wait 0.1");
            Assert.Equal(3, Placed("Spring").Count(d => d.Owner == P1));
            Assert.Single(Placed("Spring"), d => d.Owner == P2);
            Assert.True(first == null);

            Run("give P1 arsenal.turret", "attack P1", "wait 0.1", "give P1 arsenal.turret", "attack P1", "wait 0.1");
            Assert.Single(Placed("Sentry"));

            Run("give P1 arsenal.beartrap", "attack P1", "wait 0.6", "attack P1", "wait 0.6", "give P1 arsenal.beartrap", "attack P1", "wait 0.1");
            Assert.Equal(2, Placed("Trap").Length);
        }
    }
}
