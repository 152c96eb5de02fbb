using System;
using System.IO;
using UnityEngine;
using WeaponFramework;
using Xunit;

namespace Arsenal.Tests
{
    public sealed class MeleeTests : HostTest, IDisposable
    {
        public MeleeTests(HostFixture f) : base(f) { }

        // The test file that forces the tier sword's roll; removed after each test.
        private static readonly string TierFile = Path.Combine(HostFixture.Root, "Arsenal-sword-tier.txt");
        public void Dispose() => File.Delete(TierFile);

        // P1 walks up to P2 (about 3 apart) with the weapon in hand.
        private void Close(string weapon) => Run("give P1 " + weapon, "move P1 1 0.5");

        // arsenal.baseballbat: a full charge swings at 1.8x punch (20 x 1.8 = 36) and knocks P2 up and away.
        [Fact]
        public void BatFullChargeHitsHardAndLaunches()
        {
            Close("arsenal.baseballbat");
            Run("attack P1 hold 1", "wait 0.5");
            Assert.Equal(64f, Health(P2), 3);
            Assert.True(Centre(P2).z > 6f && Centre(P2).y > 2f, "P2 at " + Centre(P2));
        }

        // arsenal.baseballbat rules: partial charge scales the punch and is no home run; a full charge records
        // the launch in HomeRunApi, and a lethal one logs the home run and records the victim.
        [Fact]
        public void BatPartialChargeFullChargeAndHomeRunApi()
        {
            HomeRunApi.LastVictim = HomeRunApi.LastLaunchVictim = null;
            Close("arsenal.baseballbat");
            Run("attack P1 hold 0.4", "wait 0.5");
            Assert.InRange(100f - Health(P2), 25f, 26.01f); // charge ~0.5: 20 x 1.3
            Assert.Null(HomeRunApi.LastLaunchVictim);

            Run("level");
            float before = Time.unscaledTime;
            Close("arsenal.baseballbat");
            Run("attack P1 hold 1", "wait 0.2");
            Assert.Equal(P2, HomeRunApi.LastLaunchVictim);
            Assert.InRange(HomeRunApi.LastLaunchTime, before, Time.unscaledTime);
            Assert.Null(HomeRunApi.LastVictim);
            Assert.False(Logged("Home run"));

            Run("level");
            P2.GetComponent<HealthHandler>().health = 30f;
            Close("arsenal.baseballbat");
            Run("attack P1 hold 1", "wait 0.2");
            Assert.True(Dead(P2));
            Assert.True(Logged("Home run: P2 launched."));
            Assert.Equal(P2, HomeRunApi.LastVictim);
            Assert.InRange(HomeRunApi.LastTime, before, Time.unscaledTime);
        }

        // arsenal.fryingpan: the base swing, at 1.5x punch.
        [Fact]
        public void FryingPanSwings()
        {
            Run("give P1 arsenal.fryingpan", "move P1 1 0.6", "attack P1", "wait 0.3");
            Assert.Equal(70f, Health(P2), 3);
        }

        // arsenal.fryingpan rules: a nail reaching the pan within 0.4 s of a swing goes back at the nearest enemy
        // (P2, 10); one reaching it later hits the holder.
        [Fact]
        public void FryingPanDeflectsOnlyInsideTheWindow()
        {
            Run("give P1 arsenal.fryingpan", "give P2 arsenal.nailgun", "attack P1", "wait 0.28", "attack P2", "wait 0.5");
            Assert.Equal(100f, Health(P1));
            Assert.Equal(90f, Health(P2), 3);

            Run("level", "give P1 arsenal.fryingpan", "give P2 arsenal.nailgun", "attack P1", "wait 0.6", "attack P2", "wait 0.5");
            Assert.Equal(90f, Health(P1), 3);
            Assert.Equal(100f, Health(P2));
        }

        // arsenal.chainsaw: held, it cuts 6 at a time about every 0.08 s (five 1/60 s ticks): six cuts in half a second.
        [Fact]
        public void ChainsawCutsWhileHeld()
        {
            Run("give P1 arsenal.chainsaw", "move P1 1 0.8", "attack P1 hold 0.5");
            Assert.Equal(36f, 100f - Health(P2), 3);
        }

        // arsenal.chainsaw rules: six seconds of revving empty it and it is dropped.
        [Fact]
        public void ChainsawDropsAfterSixSecondsOfRevving()
        {
            Run("give P1 arsenal.chainsaw", "attack P1 hold 5.8");
            Assert.NotNull(Held(P1));
            Run("attack P1 hold 0.4");
            Assert.Null(Held(P1));
        }

        // arsenal.hammer: the swing punches at 3.2x (64) and its ground hit sends a shockwave that hurts, lifts and stuns.
        [Fact]
        public void HammerPunchesAndSlams()
        {
            Run("give P1 arsenal.hammer", "move P1 1 0.6", "attack P1", "wait 0.05");
            Assert.True(Status.IsStunned(P2));
            Assert.InRange(100f - Health(P2), 64f + 7f, 64f + 14f);
            Assert.True(Players.Torso(P2).velocity.y > 5f);
        }

        // arsenal.boxingglove: 6 damage, a big push and a 0.35 s stun.
        [Fact]
        public void BoxingGlovePunchesOut()
        {
            Close("arsenal.boxingglove");
            Run("attack P1", "wait 0.05");
            Assert.Equal(94f, Health(P2), 3);
            Assert.True(Status.IsStunned(P2));
            Run("wait 0.4");
            Assert.False(Status.IsStunned(P2));
            Assert.True(Centre(P2).z > 8f, "P2 at " + Centre(P2));
        }

        // arsenal.scythe: a 1.5x hit that pulls the victim toward the shooter.
        [Fact]
        public void ScythePullsTheVictimIn()
        {
            Close("arsenal.scythe");
            Run("attack P1", "wait 0.3");
            Assert.Equal(70f, Health(P2), 3);
            Assert.True(Centre(P2).z < 2.8f, "P2 at " + Centre(P2));
        }

        // arsenal.flail: the thrown ball hits with damage from its speed (12 at speed 7, up to 62).
        [Fact]
        public void FlailBallHitsBySpeed()
        {
            Run("give P1 arsenal.flail", "move P1 1 0.8", "attack P1", "wait 0.6");
            Assert.InRange(100f - Health(P2) - 7f, 12f, 62f); // less the base swing's 0.35 x 20
        }

        // arsenal.thorshammer: a swing out of reach still calls a bolt on P2: 34 and a stun.
        [Fact]
        public void ThorsHammerCallsLightning()
        {
            Run("give P1 arsenal.thorshammer", "attack P1", "wait 0.1");
            Assert.Equal(66f, Health(P2), 3);
            Assert.True(Status.IsStunned(P2));
        }

        // arsenal.armblades: a slash is 0.6x the sword (20 x 1.75 x 0.6 = 21); an air attack leaps at P2 and cuts
        // for 42 (its slash lands too: 100 - 42 - 21).
        [Fact]
        public void ArmBladesSlashAndLeap()
        {
            Close("arsenal.armblades");
            Run("attack P1", "wait 0.3");
            Assert.Equal(79f, Health(P2), 3);

            Run("level", "give P1 arsenal.armblades", "jump P1", "wait 0.2", "attack P1", "wait 0.4");
            Assert.True(Centre(P1).z > 1f, "P1 at " + Centre(P1));
            Assert.Equal(37f, Health(P2), 3);
        }

        // arsenal.grapplinghook: a hook into P2 drags them to the owner; one into the wall yanks the owner to it.
        [Fact]
        public void GrapplingHookDragsAndYanks()
        {
            Run("give P1 arsenal.grapplinghook", "attack P1", "wait 0.3");
            Assert.True(Centre(P2).z < 0f, "P2 at " + Centre(P2));

            Run("level", "give P1 arsenal.grapplinghook", "aim P1 0.3 1", "attack P1", "wait 0.3");
            Assert.True(Centre(P1).z > -2f && Centre(P1).y > 1.8f, "P1 at " + Centre(P1));
            Assert.Equal(3f, Centre(P2).z, 1);

            // A shot while the last claw still flies (kept flying here past the cooldown) takes its rope with it.
            Run("level", "give P1 arsenal.grapplinghook", "aim P1 1 0", "attack P1");
            GameObject.Find("WF HookShot").GetComponent<Projectile>().Life = 5f;
            Run("wait 0.4", "attack P1");
            Assert.Single(Host.LevelObjects(), o => o == "WF Rope");
        }

        // arsenal.tiersword: the file forces tier 3 (TIER 4: cooldown x0.55); dropped and taken up again it keeps it.
        [Fact]
        public void TierSwordKeepsItsTierWhenDropped()
        {
            File.WriteAllText(TierFile, "3");
            Run("give P1 arsenal.tiersword");
            Assert.EndsWith("TIER 4 SWORD", Held(P1).name);
            Assert.Equal(0.4f * 0.55f, Held(P1).cd, 3);
            Run("drop P1");
            Assert.True(Logged("Tier sword thrown or dropped: still TIER 4 SWORD."));
            File.WriteAllText(TierFile, "0");
            Run("wait 1");
            Assert.EndsWith("TIER 4 SWORD", Held(P1).name);
        }

        // arsenal.tiersword rules: tier sets the damage (tier 3: 0.5x sword = 17.5); the top tier kills in one hit.
        [Fact]
        public void TierSwordDamageByTierAndTopTierKills()
        {
            File.WriteAllText(TierFile, "3");
            Close("arsenal.tiersword");
            Run("attack P1", "wait 0.3");
            Assert.Equal(82.5f, Health(P2), 3);

            File.WriteAllText(TierFile, "5");
            Run("level");
            Close("arsenal.tiersword");
            Run("attack P1", "wait 0.3");
            Assert.True(Dead(P2));
        }
    }
}
