using System.Linq;
using UnityEngine;
using Xunit;

namespace Arsenal.Tests
{
    public sealed class FoodTests : HostTest
    {
        public FoodTests(HostFixture f) : base(f) { }

        private static void SetHealth(Controller c, float h) => c.GetComponent<HealthHandler>().health = h;

        // F1: each food heals its own amount when eaten, and the hand is empty afterwards.
        [Theory]
        [InlineData("arsenal.burger", 40f)]
        [InlineData("arsenal.chicken", 30f)]
        [InlineData("arsenal.apple", 20f)]
        [InlineData("arsenal.cookie", 15f)]
        public void EatingHealsAndEmptiesTheHand(string food, float heal)
        {
            Run("give P1 " + food);
            SetHealth(P1, 50f);
            Run("attack P1", "wait 0.2");
            Assert.Equal(50f + heal, Health(P1));
            Assert.Null(Held(P1));
        }

        // F1: health is capped at 100 (80 + burger 40 -> 100).
        [Fact]
        public void EatingIsCappedAt100()
        {
            Run("give P1 arsenal.burger");
            SetHealth(P1, 80f);
            Run("attack P1", "wait 0.2");
            Assert.Equal(100f, Health(P1));
        }

        // F2: food thrown at P2 heals P2 by its heal (not the 15 a thrown weapon hurts), not the thrower.
        [Fact]
        public void ThrownFoodHealsWhoItHitsNotTheThrower()
        {
            Run("give P2 Pistol", "give P1 arsenal.chicken", "aim P1 0 1");
            SetHealth(P1, 50f);
            SetHealth(P2, 50f);
            Run("throw P1", "wait 1");
            Assert.Equal(80f, Health(P2));
            Assert.Equal(50f, Health(P1));
            Assert.Empty(All<WeaponPickUp>());
        }

        // F2: only the living are healed: food thrown at a dead P2 flies on and is not used up.
        [Fact]
        public void ThrownFoodPassesTheDead()
        {
            Run("give P1 arsenal.chicken", "aim P1 0 1");
            P2.GetComponent<HealthHandler>().TakeDamage(200f, null, Vector3.forward);
            Run("throw P1", "wait 1");
            Assert.True(Dead(P2));
            Assert.Single(All<WeaponPickUp>());
        }

        // F2: a food that has touched the ground no longer heals: walked into, it lies there as a pickup.
        [Fact]
        public void LandedFoodDoesNotHeal()
        {
            Run("give P2 Pistol", "give P1 arsenal.burger", "aim P1 -0.5 1");
            SetHealth(P2, 50f);
            Run("throw P1", "wait 0.7", "move P2 -1 0.4");
            Assert.Equal(50f, Health(P2));
            Assert.Single(All<WeaponPickUp>());
        }
    }
}
