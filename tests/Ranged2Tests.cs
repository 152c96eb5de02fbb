using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using WeaponFramework;
using Xunit;

namespace Arsenal.Tests
{
    // Flak, nails, bombs, hold weapons, rockets, knives, fire, crossbow, lock-on pistol and shout.
    public sealed class Ranged2Tests : HostTest
    {
        public Ranged2Tests(HostFixture f) : base(f) { }

        // WF shots in the level named "WF <type>" (the Arsenal shot types are internal).
        private static List<Projectile> Shots(string type) => All<Projectile>().Where(p => p != null && p.name == "WF " + type).ToList();

        private static List<GameObject> Named(string name) => All<Transform>().Where(t => t != null && t.parent == null && t.name == name).Select(t => t.gameObject).ToList();

        private static float Z(Controller c) => Centre(c).z;

        // flakcannon: the shell hits P2 (10) and bursts into 8 shards of 9, all born inside P2.
        [Fact]
        public void FlakCannonBurstsIntoEightShards()
        {
            Run("give P1 arsenal.flakcannon", "aim P1 0 1", "attack P1", "wait 1");
            Assert.Equal(100f - 10f - 8 * 9f, Health(P2), 3);
        }

        // nailgun: held trigger fires nails of 10 each; every nail spent hit P2 and stays stuck in it. Once the 40
        // nails are spent, it is thrown as an empty gun is.
        [Fact]
        public void NailGunFiresStickingNails()
        {
            Run("give P1 arsenal.nailgun", "aim P1 0 1", "attack P1 hold 0.5", "wait 0.3");
            int nails = 40 - Ammo(P1);
            Assert.InRange(nails, 4, 7);
            Assert.Equal(100f - 10f * nails, Health(P2), 3);
            List<Projectile> stuck = Shots("NailShot");
            Assert.Equal(nails, stuck.Count);
            Assert.All(stuck, n => Assert.True(n.Stuck && (n.transform.position - Centre(P2)).magnitude < 1.5f));
            Run("attack P1 hold 4");
            Assert.Null(Held(P1));
            Assert.Contains(All<WeaponPickUp>(), p => p.id == WeaponRegistry.Get("arsenal.nailgun").Index);
        }

        // clustergrenade: the grenade splits into five bomblets, and each goes off as a game explosion of the thrower.
        [Fact]
        public void ClusterGrenadeSplitsIntoFiveBlasts()
        {
            Blasts.Start();
            Run("give P1 arsenal.clustergrenade", "aim P1 0 1", "attack P1", "wait 1.35");
            Assert.Equal(5, Shots("Bomb").Count);
            Assert.Empty(Blasts.List);
            Run("wait 1");
            Assert.Empty(Shots("Bomb"));
            Assert.Equal(5, Blasts.List.Count);
            Assert.All(Blasts.List, b => Assert.Same(P1, b.Owner));
        }

        // mortar: the lobbed shell goes off on contact with P2, who stands where it comes down.
        [Fact]
        public void MortarShellExplodesOnContact()
        {
            Run("move P2 1 0.5", "wait 0.5", "give P1 arsenal.mortar", "aim P1 0 1", "attack P1", "wait 2.5");
            Assert.Empty(Shots("Bomb"));
            Assert.InRange(Health(P2), 40f, 60f);
        }

        // bouncybomb: touching P2 sets it off at once: 10 on contact plus the blast.
        [Fact]
        public void BouncyBombExplodesOnAPlayer()
        {
            Run("give P1 arsenal.bouncybomb", "aim P1 -0.3 1", "attack P1", "wait 0.5");
            Assert.Empty(Shots("Bomb"));
            Assert.InRange(Health(P2), 100f - 10f - 50f, 100f - 10f - 30f);
        }

        // magnetgun: block throws P2 away; holding pulls a loose prop in the cone, and P2, closer.
        [Fact]
        public void MagnetGunThrowsThenPulls()
        {
            Run("give P1 arsenal.magnetgun", "pickup Pistol 0.3 -8", "aim P1 0 1", "block P1", "wait 0.5");
            float thrown = Z(P2);
            Assert.True(thrown > 4f, "P2 at " + thrown);
            Transform prop = Named("Pistol").Single().transform;
            Run("aim P1 0 -1", "attack P1 hold 0.3");
            Assert.True(prop.position.z > -7f, "prop at " + prop.position.z);
            Run("aim P1 0 1", "attack P1 hold 0.5");
            Assert.True(Z(P2) < thrown - 2f, "P2 at " + Z(P2) + " from " + thrown);
        }

        // burstpistol: one trigger pull fires the three-round burst, 19 a round, and empties the magazine.
        [Fact]
        public void BurstPistolFiresThreeRounds()
        {
            Run("give P1 arsenal.burstpistol", "aim P1 0 1", "attack P1", "wait 0.5");
            Assert.Equal(18 - 3, Ammo(P1));
            // Each round that lands deals 19; a round can pass through the gap between two limbs.
            float rounds = (100f - Health(P2)) / 19f;
            Assert.True(rounds >= 2f && Mathf.Abs(rounds - Mathf.Round(rounds)) < 0.001f, "P2 at " + Health(P2));
        }

        // burstpistol rule: a pull inside the 0.32 s reload after a burst fires nothing; after it, the next burst.
        [Fact]
        public void BurstPistolReloadsBetweenBursts()
        {
            Run("give P1 arsenal.burstpistol", "aim P1 1 0", "attack P1", "wait 0.1", "attack P1");
            Assert.Equal(15, Ammo(P1));
            Run("wait 0.4", "attack P1", "wait 0.3");
            Assert.Equal(12, Ammo(P1));
        }

        // leveraction: a 58-damage round, then the lever swings down and comes back to rest.
        [Fact]
        public void LeverActionHitsAndCyclesTheLever()
        {
            Run("give P1 arsenal.leveraction", "aim P1 0 1");
            Transform lever = Held(P1).transform.Find("lever");
            Run("attack P1", "wait 0.2");
            Assert.Equal(100f - 58f, Health(P2), 3);
            Assert.True(Quaternion.Angle(lever.localRotation, Quaternion.identity) > 20f);
            Run("wait 0.5");
            Assert.Equal(0f, Quaternion.Angle(lever.localRotation, Quaternion.identity), 1);
        }

        // scatterbouncer: from close by all five pellets of 16 hit P2, and the shooter is pushed back.
        [Fact]
        public void ScatterBouncerFiresFivePelletsAndKicks()
        {
            Run("move P1 1 0.5", "wait 0.3", "give P1 arsenal.scatterbouncer", "aim P1 0 1");
            float from = Z(P1);
            Run("attack P1", "wait 0.5");
            Assert.Equal(100f - 5 * 16f, Health(P2), 3);
            Assert.True(Z(P1) < from - 0.2f, "P1 at " + Z(P1) + " from " + from);
        }

        // watercannon: the stream shoves P2 away and puts out its burning.
        [Fact]
        public void WaterCannonShovesAndExtinguishes()
        {
            Status.Burn(P2, null, 4f, 10f);
            Run("give P1 arsenal.watercannon", "aim P1 0 1", "wait 0.3");
            Assert.True(Status.IsBurning(P2));
            // A drop every third 1/60 s tick (the 0.035 s rate rounded up): 20 drops in a second of spray.
            Run("attack P1 hold 1");
            Assert.False(Status.IsBurning(P2));
            Assert.True(Z(P2) > 4f, "P2 at " + Z(P2));
        }

        // gatlinglaser: after the spin-up, held fire sends the game's laser rifle shots (one ammo each) into P2.
        [Fact]
        public void GatlingLaserFiresLaserRifleShots()
        {
            float laser = Weapons.Held[16].GetComponent<Weapon>().projectile.GetComponent<ProjectileCollision>().damage;
            Run("give P1 arsenal.gatlinglaser", "aim P1 0 1", "attack P1 hold 0.8", "wait 0.3");
            int shots = 100 - Ammo(P1);
            Assert.InRange(shots, 2, 4);
            float lost = 100f - Health(P2);                   // a laser may slip between head and torso
            Assert.InRange(lost, laser, laser * shots);
            Assert.Equal(0f, lost % laser, 3);
        }

        // guidedrocket: fired upward, then steered down with the trigger held: it comes down by P2 and explodes.
        [Fact]
        public void GuidedRocketFollowsTheHeldAim()
        {
            Run("give P1 arsenal.guidedrocket", "aim P1 1 0.3");
            P1.PlayerActions.Attack.IsPressed = true;
            Run("wait 0.06", "aim P1 -1 0", "wait 0.8");
            P1.PlayerActions.Attack.IsPressed = false;
            Run("wait 0.5");
            Assert.Empty(Shots("RocketShot"));
            Assert.InRange(Health(P2), 100f - 70f, 100f - 25f);
        }

        // throwingknives: a knife hits for 30 and stays stuck in P2.
        [Fact]
        public void ThrowingKnifeHitsAndSticks()
        {
            Run("give P1 arsenal.throwingknives", "aim P1 0 1", "attack P1", "wait 0.3");
            Assert.Equal(100f - 30f, Health(P2), 3);
            Projectile knife = Shots("KnifeShot").Single();
            Assert.True(knife.Stuck);
            Assert.True((knife.transform.position - Centre(P2)).magnitude < 1.5f);
            Assert.Equal(4, Ammo(P1));
        }

        // magmagrenade: it bursts on P2 and leaves three burning patches 0.9 apart; P2 burns.
        [Fact]
        public void MagmaGrenadeBlastLeavesThreeFires()
        {
            Run("give P1 arsenal.magmagrenade", "aim P1 0 1", "attack P1", "wait 0.3");
            List<float> fires = Named("WF Burning").Select(g => g.transform.position.z).OrderBy(z => z).ToList();
            Assert.Equal(3, fires.Count);
            Assert.Equal(0.9f, fires[1] - fires[0], 2);
            Assert.Equal(0.9f, fires[2] - fires[1], 2);
            Assert.True(Health(P2) < 100f - 10f - 15f);
            Assert.True(Status.IsBurning(P2));
        }

        // meteorstaff: three meteors come down ahead of P1, each leaving a fire; P2 is hit and burns.
        [Fact]
        public void MeteorStaffDropsThreeBurningMeteors()
        {
            Run("give P1 arsenal.meteorstaff", "aim P1 0 1", "attack P1", "wait 1");
            List<GameObject> fires = Named("WF Burning");
            Assert.Equal(3, fires.Count);
            Assert.All(fires, g => Assert.True(g.transform.position.z > Z(P1)));
            Assert.True(Health(P2) < 50f, "P2 at " + Health(P2));
            Assert.True(Status.IsBurning(P2));
        }

        // crossbow: the bolt hits for 52 and pins the hit part while the wall is close behind P2.
        [Fact]
        public void CrossbowPinsToTheWallBehind()
        {
            Run("move P2 1 1.5", "wait 0.5", "give P1 arsenal.crossbow", "aim P1 0 1", "attack P1", "wait 0.2");
            Assert.Equal(100f - 52f, Health(P2), 3);
            Assert.Single(P2.GetComponentsInChildren<BodyPart>(), p => p.GetComponent<Rigidbody>().isKinematic);
            Run("wait 1.5");
            Assert.DoesNotContain(P2.GetComponentsInChildren<BodyPart>(), p => p.GetComponent<Rigidbody>().isKinematic);
        }

        // lockpistol (private files): aimed well above P2, the locked shot curves down into P2 for 17.
        [Fact]
        public void LockPistolShotCurvesToTheTarget()
        {
            Run("give P1 arsenal.lockpistol", "aim P1 0.5 1", "wait 0.3", "attack P1", "wait 0.5");
            Assert.Equal(100f - 17f, Health(P2), 3);
        }

        // shout (private files): a full charge throws P2 away, stuns it and puts out its burning.
        [Fact]
        public void ShoutThrowsStunsAndExtinguishes()
        {
            Status.Burn(P2, null, 4f, 10f);
            Run("give P1 arsenal.shout", "aim P1 0 1", "attack P1 hold 1.3", "wait 0.3");
            Assert.True(Z(P2) > 8f, "P2 at " + Z(P2));
            Assert.True(Status.IsStunned(P2));
            Assert.False(Status.IsBurning(P2));
        }

        // ---- rules ----

        // bouncybomb: wall hits count; it bursts on the 4th (ledge, floor, ledge, floor) long before its 4 s life.
        [Fact]
        public void BouncyBombBurstsOnTheFourthBounce()
        {
            Run("move P1 -1 1", "wait 0.3", "give P1 arsenal.bouncybomb", "aim P1 1 -0.1", "attack P1");
            Projectile bomb = Shots("Bomb").Single();
            int turns = 0;
            float lastVy = bomb.Velocity.y;
            Vector3 last = bomb.transform.position;
            for (int i = 0; i < 200 && !bomb.Dead; i++)
            {
                last = bomb.transform.position;
                Frames.Step();
                if (Mathf.Sign(bomb.Velocity.y) != Mathf.Sign(lastVy) && !bomb.Dead) turns++;
                lastVy = bomb.Velocity.y;
            }
            Assert.True(bomb.Dead);
            Assert.Equal(3, turns);                 // ledge, floor, ledge; the 4th (floor) sets it off
            Assert.True(last.y < 1f && bomb.Age < 3f, "went off at " + last + " after " + bomb.Age);
            Assert.True(Health(P1) < 100f);         // the blast
        }

        // gatlinglaser: the press spends nothing and nothing fires during the 0.55 s spin-up; then about 15 lasers a second, one ammo each.
        [Fact]
        public void GatlingLaserSpinsUpThenFiresSteadily()
        {
            Run("give P1 arsenal.gatlinglaser", "aim P1 1 0");
            P1.PlayerActions.Attack.IsPressed = true;
            Run("wait 0.5");
            Assert.Equal(100, Ammo(P1));
            Run("wait 2");
            P1.PlayerActions.Attack.IsPressed = false;
            float rate = (100 - Ammo(P1)) / (2.5f - 0.55f);
            Assert.InRange(rate, 14.5f, 15.5f);   // a shot every fourth 1/60 s tick (the 0.065 s rate rounded up)
        }

        // magnetgun: the 4 s battery drains while pulling; block costs 0.6 of it; empty, the gun is dropped.
        [Fact]
        public void MagnetGunBatteryRunsOut()
        {
            Run("give P1 arsenal.magnetgun", "aim P1 1 0", "block P1", "attack P1 hold 3.3");
            Assert.NotNull(Held(P1));
            Run("attack P1 hold 0.2");
            Assert.Null(Held(P1));
            Assert.Single(All<WeaponPickUp>(), p => p.id == Host.Weapon("arsenal.magnetgun"));
        }

        // watercannon: 3.5 s of spraying empties the tank and the cannon is dropped.
        [Fact]
        public void WaterCannonTankRunsOut()
        {
            Run("give P1 arsenal.watercannon", "aim P1 1 0", "attack P1 hold 3.4");
            Assert.NotNull(Held(P1));
            Run("attack P1 hold 0.2");
            Assert.Null(Held(P1));
            Assert.Single(All<WeaponPickUp>(), p => p.id == Host.Weapon("arsenal.watercannon"));
        }

        // shout: stage 1 (tap or under 0.66 charge) reaches 5 and misses P2 5.5 away; stage 2 reaches it and stuns
        // 0.89 s; stage 3 stuns 1.1 s.
        [Fact]
        public void ShoutStagesSetReachAndStun()
        {
            Run("give P1 arsenal.shout", "aim P1 0 1", "attack P1", "wait 2.3", "attack P1 hold 0.5");
            Assert.Equal(3f, Z(P2), 1);
            Assert.False(Status.IsStunned(P2));
            Run("wait 2.3", "attack P1 hold 0.9", "wait 0.8");
            Assert.True(Status.IsStunned(P2));
            Run("wait 0.1");
            Assert.False(Status.IsStunned(P2));

            Run("level", "give P1 arsenal.shout", "aim P1 0 1", "attack P1 hold 1.3", "wait 0.9");
            Assert.True(Status.IsStunned(P2));
        }

        // guidedrocket: let go of the trigger and it stops steering: the upward rocket flies on past P2.
        [Fact]
        public void GuidedRocketStopsSteeringOnRelease()
        {
            Run("give P1 arsenal.guidedrocket", "aim P1 1 0.3", "attack P1", "aim P1 -1 0", "wait 0.8");
            Projectile rocket = Shots("RocketShot").Single();
            Assert.True(rocket.Velocity.y > 5f && rocket.transform.position.y > 10f, "rocket at " + rocket.transform.position);
            Assert.Equal(100f, Health(P2));
        }

        // crossbow: with no wall within reach behind P2 the bolt still hits for 52 but pins nothing; it sticks in P2.
        [Fact]
        public void CrossbowDoesNotPinInTheOpen()
        {
            Run("give P1 arsenal.crossbow", "aim P1 0 1", "attack P1", "wait 0.2");
            Assert.Equal(100f - 52f, Health(P2), 3);
            Assert.DoesNotContain(P2.GetComponentsInChildren<BodyPart>(), p => p.GetComponent<Rigidbody>().isKinematic);
            Assert.True(Shots("BoltShot").Single().Stuck);
        }

        // throwingknives: five knives, one spent per throw; the empty belt is thrown away.
        [Fact]
        public void ThrowingKnivesRunOutAfterFive()
        {
            Run("give P1 arsenal.throwingknives", "aim P1 -1 0.5");
            for (int i = 0; i < 5; i++) Run("attack P1", "wait 0.3");
            Assert.Equal(0, Ammo(P1));
            Assert.Equal(5, Shots("KnifeShot").Count);
            Run("attack P1", "wait 0.1");
            Assert.Null(Held(P1));
            Assert.Equal(5, Shots("KnifeShot").Count);
        }

        // lockpistol: with no enemy in the 55 degree cone nothing is locked and the shot flies straight.
        [Fact]
        public void LockPistolWithoutTargetFliesStraight()
        {
            Run("give P1 arsenal.lockpistol", "aim P1 1 0", "wait 0.3", "attack P1", "wait 0.1");
            Projectile shot = Shots("LockShot").Single();
            Assert.True(Mathf.Abs(shot.Velocity.z) < 46f * Mathf.Sin(4f * Mathf.Deg2Rad));
            Run("wait 0.5");
            Assert.Equal(100f, Health(P2));
        }

        // Records the game's explosions (Explosion.Explode) while a test runs.
        private static class Blasts
        {
            public sealed class One { public Vector3 At; public float Radius, Damage; public Controller Owner; }
            public static readonly List<One> List = new List<One>();
            private static bool patched;

            public static void Start()
            {
                if (!patched)
                {
                    new Harmony("arsenal.tests.ranged2").Patch(AccessTools.Method(typeof(Explosion), nameof(Explosion.Explode)),
                        postfix: new HarmonyMethod(typeof(Blasts), nameof(Post)));
                    patched = true;
                }
                List.Clear();
            }

            private static void Post(Vector3 at, float radius, float damage, Controller owner)
            {
                List.Add(new One { At = at, Radius = radius, Damage = damage, Owner = owner });
            }
        }
    }
}
