using System.Linq;
using System.Reflection;
using UnityEngine;
using WeaponFramework;
using Xunit;

namespace Arsenal.Tests
{
    public sealed class RangedTests : HostTest
    {
        public RangedTests(HostFixture f) : base(f) { }

        // The named component of Arsenal's own (internal) types on a GameObject, or null.
        private static Component Comp(GameObject go, string type) =>
            go == null ? null : go.GetComponents<Component>().FirstOrDefault(c => c != null && c.GetType().Name == type);

        // A field of an Arsenal object read by reflection.
        private static T Get<T>(object o, string field) =>
            (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(o);

        // arsenal.railgun: a full charge (1.1 s) hits P2 on the beam for the full 95.
        [Fact]
        public void RailgunFullChargeBeamHits()
        {
            Run("give P1 arsenal.railgun", "attack P1 hold 1.2", "wait 0.2");
            Assert.Equal(100f - 95f, Health(P2), 2);
            Assert.Equal(100f, Health(P1));
        }

        // arsenal.railgun: the beam at P2 spares the level's breakable, off its line; aimed through it, it breaks it.
        [Fact]
        public void RailgunBreaksBreakablesOnTheLine()
        {
            Run("give P1 arsenal.railgun", "attack P1", "wait 0.7");
            Assert.True(Health(P2) < 100f);
            Assert.Contains("Breakable", Host.LevelObjects());
            Run("aim P1 0 -1", "attack P1", "wait 0.2");
            Assert.DoesNotContain("Breakable", Host.LevelObjects());
        }

        // Rule (railgun): damage = 30 + 65 x charge, a tap counting as 15%; a half charge lies between.
        [Fact]
        public void RailgunDamageScalesWithCharge()
        {
            Run("give P1 arsenal.railgun", "attack P1", "wait 0.7");
            Assert.Equal(100f - 39.75f, Health(P2), 2);
            Run("attack P1 hold 0.56", "wait 0.2");
            float half = 60.25f - Health(P2);
            Assert.InRange(half, 30f + 65f * 0.45f, 30f + 65f * 0.55f);
        }

        // arsenal.marksman: holding block slows the walk (at 0.4, half a second covers under half of a plain walk's 2.7)
        // and shows the lasers; the settled aim shot deals 110 (kills).
        [Fact]
        public void MarksmanAimedShotKills()
        {
            Run("give P1 arsenal.marksman", "block P1 down", "wait 1.3", "move P1 1 0.5");
            Assert.InRange(Centre(P1).z + 3f, 0.8f, 1.3f);
            Assert.Equal(0.4f, P1.GetComponent<Fighting>().movementMultiplier, 3);
            Assert.Contains(Held(P1).GetComponentsInChildren<LineRenderer>(), l => l.enabled);
            Run("attack P1", "wait 0.3", "block P1 up");
            Run("wait 0.1");
            Assert.True(Dead(P2));
            Assert.Equal(1f, P1.GetComponent<Fighting>().movementMultiplier, 3);
        }

        // Rule (marksman): round damage is 45 + 65 x aim: 45 from the hip, about 77.5 half-aimed (0.55 of 1.1 s).
        [Fact]
        public void MarksmanDamageGrowsWithAim()
        {
            Run("give P1 arsenal.marksman", "attack P1");
            Assert.Equal(45f, All<ProjectileCollision>().Single().damage, 2);
            Run("wait 1", "block P1 down", "wait 0.55", "attack P1", "block P1 up");
            Assert.InRange(All<ProjectileCollision>().Single().damage, 45f + 65f * 0.45f, 45f + 65f * 0.55f);
        }

        // arsenal.harpoon: the spear hits for 28 and reels P2 toward P1.
        [Fact]
        public void HarpoonHitsAndReels()
        {
            Run("give P1 arsenal.harpoon", "attack P1", "wait 0.6");
            Assert.Equal(72f, Health(P2), 2);
            Assert.True(Centre(P2).z < 0f, "P2 at " + Centre(P2));
        }

        // arsenal.tesla: the bolt hits P2 for 16 and stuns, and chains on to P3 behind it.
        [Fact]
        public void TeslaHitsAndStuns()
        {
            Run("level 3", "give P1 arsenal.tesla", "attack P1", "wait 0.1");
            Assert.Equal(84f, Health(P2), 2);
            Assert.Equal(84f, Health(Host.P3), 2);
            Assert.True(Status.IsStunned(P2));
        }

        // Rule (tesla): one discharge hits at most 3 players along the chain; a 4th in reach is spared.
        [Fact]
        public void TeslaChainStopsAtThree()
        {
            ControllerHandler h = ControllerHandler.Instance;
            Controller p3 = h.SpawnPlayer(2, new Vector3(0f, 0f, 6f), false);
            Controller p4 = h.SpawnPlayer(3, new Vector3(0f, 0f, 9f), false);
            Controller p5 = h.SpawnPlayer(4, new Vector3(0f, 0f, 11f), false);
            Run("wait 0.1", "give P1 arsenal.tesla", "attack P1", "wait 0.1");
            Assert.Equal(new[] { 84f, 84f, 84f, 100f }, new[] { Health(P2), Health(p3), Health(p4), Health(p5) });
            Assert.True(Status.IsStunned(p4));
            Assert.False(Status.IsStunned(p5));
        }

        // Rule (tesla stun timing): the stun lasts 0.75 s; a 2nd bolt inside the immunity deals 16 but doesn't re-stun.
        [Fact]
        public void TeslaStunRunsOutAndIsNotRenewedInsideImmunity()
        {
            Run("give P1 arsenal.tesla", "attack P1", "wait 0.6");
            Assert.True(Status.IsStunned(P2));
            Run("attack P1", "wait 0.2");
            Assert.Equal(100f - 32f, Health(P2), 2);
            Assert.False(Status.IsStunned(P2));
        }

        // arsenal.stickybomb: the bomb sticks to P2; block sets it off and the blast takes health.
        [Fact]
        public void StickyBombSticksAndBlockDetonates()
        {
            Run("give P1 arsenal.stickybomb", "attack P1", "wait 0.5");
            Assert.Equal(96f, Health(P2), 2);
            Projectile bomb = All<Projectile>().Single();
            Run("move P2 -1 0.3", "wait 0.2");
            Assert.True((bomb.transform.position - Centre(P2)).magnitude < 1.5f);
            Run("block P1", "wait 0.1");
            Assert.True(bomb == null || bomb.Dead);
            Assert.True(Health(P2) < 96f - 20f, "health " + Health(P2));
        }

        // Rule (sticky fuse): an untouched bomb goes off by itself 6 s after firing, not before.
        [Fact]
        public void StickyBombFuseIsSixSeconds()
        {
            Run("give P1 arsenal.stickybomb", "attack P1", "wait 5.6");
            Assert.Equal(96f, Health(P2), 2);
            Run("wait 0.6");
            Assert.True(Health(P2) < 96f - 20f, "health " + Health(P2));
        }

        // arsenal.landmine: the mine plants, arms after 1 s, then blows up when P2 comes near.
        [Fact]
        public void LandMinePlantsArmsAndBlowsUpNearEnemy()
        {
            Run("aim P1 -1 1", "give P1 arsenal.landmine", "attack P1", "wait 1.7");
            Deployable mine = All<Deployable>().Single();
            Assert.True(mine.Armed);
            Assert.Equal(100f, Health(P2));
            float z = mine.transform.position.z;
            Run("move P2 " + (z < Centre(P2).z ? "-1" : "1") + " 1.5", "wait 0.4");
            Assert.True(mine == null);
            Assert.True(Health(P2) < 100f, "health " + Health(P2));
        }

        // Rule (land mine): the owner walks right over their own armed mine and it stays quiet.
        [Fact]
        public void LandMineSparesItsOwner()
        {
            Run("aim P1 -1 1", "give P1 arsenal.landmine", "attack P1", "wait 1.7");
            Deployable mine = All<Deployable>().Single();
            Assert.True(mine.Armed);
            float closest = float.MaxValue;
            P1.PlayerActions.Movement.X = 1f;
            for (int i = 0; i < 40; i++)
            {
                Frames.Step();
                closest = Mathf.Min(closest, Mathf.Abs(Centre(P1).z - mine.transform.position.z));
            }
            P1.PlayerActions.Movement.X = 0f;
            Run("wait 0.5");
            Assert.True(closest < 0.3f, "closest " + closest);
            Assert.True(mine != null);
            Assert.Equal(100f, Health(P1));
        }

        // arsenal.boomerang: 30 on the way out and 30 on the way back, then caught by the thrower.
        [Fact]
        public void BoomerangHitsBothWaysAndIsCaught()
        {
            Run("give P1 arsenal.boomerang", "attack P1", "wait 2");
            Assert.Equal(40f, Health(P2), 2);
            Assert.Null(Get<object>(Comp(Held(P1).gameObject, "BoomerangBehaviour"), "Out"));
            Assert.Empty(All<Projectile>());
        }

        // arsenal.boomerang: when the thrower dies while it is out, it falls as the one boomerang pickup.
        [Fact]
        public void BoomerangFallsAsPickupWhenLost()
        {
            Run("give P1 arsenal.boomerang", "attack P1", "wait 0.1");
            P1.GetComponent<HealthHandler>().TakeDamage(200f, P2, Vector3.back);
            Run("wait 0.2");
            int index = WeaponRegistry.Get("arsenal.boomerang").Index;
            Assert.True(All<WeaponPickUp>().Single(p => p.id == index).transform.position.z > -2f);
            Assert.Empty(All<Projectile>());
        }

        // arsenal.swapgun: the orb hits P2 and the two trade places.
        [Fact]
        public void SwapGunTradesPlaces()
        {
            Run("give P1 arsenal.swapgun", "attack P1", "wait 0.4");
            Assert.Equal(3f, Centre(P1).z, 1);
            Assert.Equal(-3f, Centre(P2).z, 1);
            Assert.Equal(100f, Health(P2));
        }

        // arsenal.warppearl: the thrown pearl warps P1 to where it lands (the wall), one pearl spent.
        [Fact]
        public void WarpPearlTeleportsOwnerWhereItLands()
        {
            Run("give P1 arsenal.warppearl");
            int stack = Ammo(P1);
            Assert.InRange(stack, 3, 7);
            Run("attack P1", "wait 1.5");
            Assert.True(Centre(P1).z > 10f, "P1 at " + Centre(P1));
            Assert.Equal(stack - 1, Ammo(P1));
        }

        // arsenal.warppearl: a dropped stack keeps its count, warps the dropper where it settles, re-equips with what's left.
        [Fact]
        public void WarpPearlDroppedStackKeepsCountAndWarpsDropper()
        {
            Run("give P1 arsenal.warppearl");
            int n = Ammo(P1);
            Run("drop P1");
            Component stack = All<WeaponPickUp>().Select(p => Comp(p.gameObject, "WarpPearlStack")).Single(c => c != null);
            Assert.Equal(n, Get<int>(stack, "Left"));
            float z = stack.transform.position.z;
            Run("move P1 -1 0.4");
            Assert.True(Centre(P1).z < z - 1.5f);
            Run("wait 1.2");
            Assert.Equal(n - 1, Get<int>(stack, "Left"));
            Assert.Equal(z, Centre(P1).z, 1);
            // Standing on it, P1 may already have taken it up again; otherwise the game's pick-up call.
            if (Held(P1) == null) P1.GetComponent<Fighting>().PickUpWeapon(WeaponRegistry.Get("arsenal.warppearl").Index, stack.gameObject);
            Run("wait 0.1");
            Assert.Equal(n - 1, Ammo(P1));
        }

        // arsenal.boxgun: the mini crate lands and a copy of the level's crate appears there; one shot spent.
        [Fact]
        public void BoxGunPlacesACrateWhereItLands()
        {
            Run("give P1 arsenal.boxgun", "attack P1", "wait 0.5");
            GameObject crate = GameObject.Find("Arsenal crate");
            Assert.NotNull(crate);
            Assert.NotNull(crate.GetComponent<Rigidbody>());
            Assert.True(crate.transform.position.z > -2f && crate.transform.position.z < 3f, "crate at " + crate.transform.position);
            Assert.Equal(7, Ammo(P1));
        }

        // arsenal.handcannon: the round deals 85 and the shooter is kicked back hard (but stays in the level).
        [Fact]
        public void HandCannonHitsFor85AndKicksShooter()
        {
            Run("give P1 arsenal.handcannon", "attack P1", "wait 0.5");
            Assert.Equal(15f, Health(P2), 2);
            Assert.InRange(Centre(P1).z, -12f, -4f);
            Assert.True(Centre(P1).y > 0.5f);
        }

        // arsenal.enchantedbow: the arrow sticks in P2, who then burns 7/s for 4 s.
        [Fact]
        public void EnchantedBowArrowSticksAndBurns()
        {
            Run("give P1 arsenal.enchantedbow", "attack P1 hold 0.7", "wait 0.2");
            float hit = 100f - Health(P2);
            Assert.True(hit > 0f);
            Assert.Contains(All<StickyObject>(), a => a.stickObject != null && a.stickObject.root == P2.transform);
            Assert.True(Status.IsBurning(P2));
            Run("wait 4.2");
            Assert.Equal(100f - hit - 28f, Health(P2), 1);
            Assert.False(Status.IsBurning(P2));
        }

        // arsenal.doublebarrel: attack fires the base shotgun (one shell); block both barrels (two shells) with a kick.
        [Fact]
        public void DoubleBarrelBlockFiresBothBarrels()
        {
            Run("give P1 arsenal.doublebarrel", "attack P1", "wait 0.7");
            Assert.Equal(7, Ammo(P1));
            float one = 100f - Health(P2);
            Assert.True(one > 0f && one <= 60f);
            Run("block P1", "wait 0.3");
            Assert.Equal(5, Ammo(P1));
            Assert.True(Centre(P1).z < -3.5f, "P1 at " + Centre(P1));
            Assert.True(100f - one - Health(P2) > 12f, "health " + Health(P2));
        }

        // Rule (double barrel): block = 10 pellets; again in the cooldown nothing; with one shell left, 5 pellets.
        [Fact]
        public void DoubleBarrelSpendsOnlyTheShellsItHas()
        {
            Run("give P1 arsenal.doublebarrel", "block P1");
            Assert.Equal(10, All<ProjectileCollision>().Count);
            Run("block P1", "wait 0.1");
            Assert.Equal(6, Ammo(P1));
            Run("wait 0.9");
            HarmonyLib.AccessTools.FieldRefAccess<Fighting, int>("bulletsLeft")(P1.GetComponent<Fighting>()) = 1;
            Run("block P1");
            Assert.Equal(5, All<ProjectileCollision>().Count);
            Assert.Equal(0, Ammo(P1));
            Assert.NotNull(Held(P1));
        }

        // arsenal.aircannon: the blast pushes P2 away with no damage and puts out P2's fire.
        [Fact]
        public void AirCannonPushesAndExtinguishes()
        {
            Status.Burn(P2, P1, 5f, 5f);
            Run("give P1 arsenal.aircannon", "attack P1", "wait 0.5");
            Assert.True(Centre(P2).z > 4.5f, "P2 at " + Centre(P2));
            Assert.False(Status.IsBurning(P2));
            Assert.Equal(100f, Health(P2));
        }

        // arsenal.aircannon: an enemy flare in the cone is turned back, becomes P1's and hits P2.
        [Fact]
        public void AirCannonTurnsProjectilesBack()
        {
            Run("give P1 arsenal.aircannon", "give P2 arsenal.flaregun", "wait 0.3", "attack P2");
            Projectile flare = All<Projectile>().Single();
            Run("attack P1");
            Assert.Equal(P1, flare.Owner);
            Run("wait 0.5");
            Assert.Equal(100f, Health(P1));
            Assert.True(Health(P2) <= 84f, "health " + Health(P2));
        }

        // arsenal.taser: both darts hit for 6 each and P2 is stunned; the stun runs out after 1.6 s.
        [Fact]
        public void TaserDartsDamageAndStunFor1p6Seconds()
        {
            Run("give P1 arsenal.taser", "attack P1", "wait 1.3");
            Assert.Equal(100f - 2 * 6f, Health(P2), 2);
            Assert.True(Status.IsStunned(P2));
            Run("wait 0.4");
            Assert.False(Status.IsStunned(P2));
        }

        // arsenal.bubblegun: the bubble (reaching P2 at ~0.6 s) traps P2, who floats up stunned for 3 s, then drops.
        [Fact]
        public void BubbleGunFloatsVictimForThreeSeconds()
        {
            float[] spin = Players.Bodies(P2).Select(b => b.angularDrag).ToArray();
            Run("give P1 arsenal.bubblegun", "attack P1", "wait 2.5");
            Assert.NotNull(Comp(P2.gameObject, "Bubbled"));
            Assert.True(Centre(P2).y > 3f, "P2 at " + Centre(P2));
            Assert.True(Status.IsStunned(P2));
            Run("wait 0.8");
            Assert.NotNull(Comp(P2.gameObject, "Bubbled"));
            Run("wait 0.5");
            Assert.Null(Comp(P2.gameObject, "Bubbled"));
            // The pop gives the bodies back their own angular drag.
            Assert.Equal(spin, Players.Bodies(P2).Select(b => b.angularDrag));
            Run("wait 2");
            Assert.True(Centre(P2).y < 2f, "P2 at " + Centre(P2));
            Assert.Equal(100f, Health(P2));
        }

        // Rule (bubble gun): any damage pops the bubble at once.
        [Fact]
        public void BubbleGunDamagePopsTheBubble()
        {
            Run("give P1 arsenal.bubblegun", "attack P1", "wait 1");
            Assert.NotNull(Comp(P2.gameObject, "Bubbled"));
            P2.GetComponent<HealthHandler>().TakeDamage(5f, P1, Vector3.forward);
            Run("wait 0.1");
            Assert.Null(Comp(P2.gameObject, "Bubbled"));
        }

        // arsenal.flaregun: a direct hit deals 16 and sets P2 burning 9/s for 3 s.
        [Fact]
        public void FlareGunHitsAndBurns()
        {
            Run("give P1 arsenal.flaregun", "attack P1", "wait 0.3");
            Assert.True(Status.IsBurning(P2));
            Run("wait 3.5");
            Assert.Equal(100f - 16f - 27f, Health(P2), 2);
        }

        // arsenal.flaregun: a flare shot at the floor leaves a fire patch that burns P2 standing in it.
        [Fact]
        public void FlareGunFirePatchBurnsWhoStandsInIt()
        {
            Run("aim P1 -0.6 1", "give P1 arsenal.flaregun", "attack P1", "wait 0.5");
            Deployable patch = All<Deployable>().Single();
            Assert.Equal(100f, Health(P2));
            Assert.True(patch.transform.position.z > -2f && patch.transform.position.z < 2f, "patch at " + patch.transform.position);
            Run("move P2 -1 " + ((Centre(P2).z - patch.transform.position.z) / 6f).ToString(System.Globalization.CultureInfo.InvariantCulture), "wait 0.6");
            Assert.True(Status.IsBurning(P2));
            Assert.True(Health(P2) < 100f);
        }

        // arsenal.dartpistol: the dart deals 9, then poison 10/s for 3 s (39 in all), and stops.
        [Fact]
        public void DartPistolPoisons()
        {
            Run("give P1 arsenal.dartpistol", "attack P1", "wait 0.1");
            Assert.Equal(91f, Health(P2), 2);
            Run("wait 1.5");
            Assert.InRange(Health(P2), 91f - 17.5f, 91f - 12.5f);
            Run("wait 2");
            Assert.Equal(61f, Health(P2), 2);
        }
    }
}
