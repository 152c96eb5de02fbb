/*
 * Checks the plugin's start-up on the shared host. The first test checks that the expected weapon
 * and food ids are registered, that the consumables category exists, and that the start log has
 * the loaded and ready lines and no add failures. The second test calls the private Add with a
 * throwing factory. StartLog is the copy taken when the fixture started, so it keeps start-up
 * lines that HostTest's constructor clears from Host.Log.
 */
using System.Linq;
using WeaponFramework;
using Xunit;

namespace Arsenal.Tests
{
    public sealed class StartTests : HostTest
    {
        /// <summary>
        /// Kept because StartLog lives on the fixture, not on the HostTest base.
        /// </summary>
        private readonly HostFixture fixture;
        public StartTests(HostFixture f) : base(f) { fixture = f; }

        // S1: every weapon and food of Plugin.Awake is registered, the category is added and the
        // Ready line is logged.
        [Fact]
        public void ArsenalLoadsAndRegistersEverything()
        {
            var ids = WeaponRegistry.All.Select(w => w.Id).ToList();
            string[] expected = { "arsenal.baseballbat", "arsenal.fryingpan", "arsenal.railgun", "arsenal.marksman", "arsenal.harpoon",
                "arsenal.tesla", "arsenal.stickybomb", "arsenal.landmine", "arsenal.grapplinghook", "arsenal.boomerang", "arsenal.swapgun",
                "arsenal.warppearl", "arsenal.portalgun", "arsenal.boxgun", "arsenal.handcannon", "arsenal.enchantedbow", "arsenal.doublebarrel",
                "arsenal.aircannon", "arsenal.chainsaw", "arsenal.hammer", "arsenal.boxingglove", "arsenal.taser", "arsenal.bubblegun",
                "arsenal.turret", "arsenal.flaregun", "arsenal.dartpistol", "arsenal.flakcannon", "arsenal.nailgun", "arsenal.clustergrenade",
                "arsenal.mortar", "arsenal.bouncybomb", "arsenal.scythe", "arsenal.gravitygun", "arsenal.magnetgun", "arsenal.flail",
                "arsenal.burstpistol", "arsenal.leveraction", "arsenal.scatterbouncer", "arsenal.watercannon", "arsenal.gatlinglaser",
                "arsenal.guidedrocket", "arsenal.jetpack", "arsenal.springpad", "arsenal.beartrap", "arsenal.wallbuilder",
                "arsenal.throwingknives", "arsenal.orbitallaser", "arsenal.thorshammer", "arsenal.meteorstaff", "arsenal.magmagrenade",
                "arsenal.snakenest", "arsenal.crossbow", "arsenal.tiersword", "arsenal.shout", "arsenal.armblades", "arsenal.lockpistol",
                "arsenal.burger", "arsenal.chicken", "arsenal.apple", "arsenal.cookie" };
            // Except only checks that every expected id is present, so extra registered ids or
            // duplicates don't fail this.
            Assert.Empty(expected.Except(ids));
            // Categories is non-public and static, and its element type isn't named here, so both
            // the list and each Id field are read by reflection.
            var categories = (System.Collections.IEnumerable)typeof(WeaponRegistry)
                .GetProperty("Categories", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            Assert.Contains(categories.Cast<object>(), c => c.GetType().GetField("Id").GetValue(c) as string == "arsenal.consumables");
            Assert.Contains(fixture.StartLog, l => l.Contains("Arsenal 1.0.2 loaded."));
            // Indices come from the registry, so the ready line is matched against whatever
            // positions registration assigned.
            int bow = WeaponRegistry.Get("arsenal.enchantedbow").Index, pg = WeaponRegistry.Get("arsenal.portalgun").Index;
            Assert.Contains(fixture.StartLog, l => l.Contains("Enchanted Bow is weapon #" + bow) && l.Contains("Portal Gun #" + pg + "."));
            Assert.DoesNotContain(fixture.StartLog, l => l.Contains("Couldn't add"));
        }

        // S1 rule: a weapon whose Define throws is logged and skipped; Plugin.Add lets nothing escape.
        [Fact]
        public void AThrowingDefineIsLoggedAndSkipped()
        {
            int before = WeaponRegistry.All.Count();
            System.Func<WeaponDefinition> broken = () => throw new System.InvalidOperationException("broken define");
            // Invoke would wrap any escaping exception in TargetInvocationException and fail the
            // test, so passing shows Add caught it.
            typeof(Arsenal.Plugin).GetMethod("Add", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .Invoke(null, new object[] { broken });
            Assert.Contains(Host.Log, l => l.Contains("Couldn't add a weapon") && l.Contains("broken define"));
            // Same count as before the call means the broken definition added nothing.
            Assert.Equal(before, WeaponRegistry.All.Count());
        }
    }
}
