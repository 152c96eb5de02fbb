/*
 * BepInEx entry point. Awake stores the logger, applies every Harmony patch in the assembly and
 * runs the sound and hook setup. It then passes each weapon definition through PickupGlint.Rare
 * into the WeaponFramework registry, followed by the food items as one batch. A Ready handler
 * looks up three weapons by id and logs their indices, and in bench mode it writes every
 * registered weapon's index and id to a file. Start, which Unity calls after Awake, registers the
 * portal storm and in bench mode logs which shaders resolve.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("stickfight.weaponframework", "1.0.4")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "stickfight.arsenal";
        public const string Name = "Arsenal";
        public const string Version = "1.0.2";

        /// <summary>
        /// Set from Logger at the start of Awake, and used by the other classes for logging.
        /// </summary>
        internal static ManualLogSource Log;

        private void Start()
        {
            PortalStorm.Register();
            // Logs, for each listed shader name, whether Shader.Find resolves it.
            if (Environment.GetEnvironmentVariable("ARSENAL_BENCH") == "1")
            {
                foreach (string s in new[] { "Unlit/Transparent Cutout", "Unlit/Texture", "Unlit/Transparent", "Legacy Shaders/Transparent/Cutout/Diffuse", "Sprites/Default", "UI/Default", "Standard", "Particles/Alpha Blended" })
                    Log.LogInfo("Shader " + s + ": " + (Shader.Find(s) != null));
            }
        }

        private void Awake()
        {
            Log = Logger;
            // Picks up every [HarmonyPatch] class in this assembly, including PreviewLaser, whose
            // Prepare can opt it out.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

            Snd.Make();
            HoldProbe.Install();
            PreviewHook.Install();
            BounceBench.Install();
            Food.AddCategory();

            // Each Add is isolated, so a definition that throws is logged and the following ones
            // still register.
            Add(BaseballBat.Define);
            Add(FryingPan.Define);
            Add(Railgun.Define);
            Add(Marksman.Define);
            Add(Harpoon.Define);
            Add(Tesla.Define);
            Add(StickyBomb.Define);
            Add(LandMine.Define);
            Add(GrapplingHook.Define);
            Add(Boomerang.Define);
            Add(SwapGun.Define);
            Add(WarpPearl.Define);
            Add(PortalGun.Define);
            Add(BoxGun.Define);
            Add(HandCannon.Define);
            Add(EnchantedBow.Define);
            Add(DoubleBarrel.Define);
            Add(AirCannon.Define);
            Add(Chainsaw.Define);
            Add(Hammer.Define);
            Add(BoxingGlove.Define);
            Add(Taser.Define);
            Add(BubbleGun.Define);
            Add(Turret.Define);
            Add(FlareGun.Define);
            Add(DartPistol.Define);
            Add(FlakCannon.Define);
            Add(NailGun.Define);
            Add(ClusterGrenade.Define);
            Add(Mortar.Define);
            Add(BouncyBomb.Define);
            Add(Scythe.Define);
            Add(GravityGun.Define);
            Add(MagnetGun.Define);
            Add(Flail.Define);
            Add(BurstPistol.Define);
            Add(LeverAction.Define);
            Add(ScatterBouncer.Define);
            Add(WaterCannon.Define);
            Add(GatlingLaser.Define);
            Add(GuidedRocket.Define);
            Add(Jetpack.Define);
            Add(SpringPad.Define);
            Add(BearTrap.Define);
            Add(WallBuilder.Define);
            Add(ThrowingKnives.Define);
            Add(OrbitalLaser.Define);
            Add(ThorsHammer.Define);
            Add(MeteorStaff.Define);
            Add(MagmaGrenade.Define);
            Add(SnakeNest.Define);
            Add(Crossbow.Define);
            // These four are registered only when their Available flag is true.
            if (McSword.Available) Add(McSword.Define);
            if (Shout.Available) Add(Shout.Define);
            if (ArmBlades.Available) Add(ArmBlades.Define);
            if (LockPistol.Available) Add(LockPistol.Define);
            // All food items share one try, so an exception in Food.Define or in any single
            // WeaponRegistry.Add stops the remaining food, unlike the per-weapon guard above.
            try
            {
                foreach (var f in Food.Define()) WeaponRegistry.Add(f);
            }
            catch (Exception e) { Log.LogError("Couldn't add the food: " + e); }

            WeaponRegistry.Ready += () =>
            {
                // Any of the three lookups may be null. The log then shows -1 for the bow or
                // leaves out the missing part.
                var bow = WeaponRegistry.Get("arsenal.enchantedbow");
                var sword = WeaponRegistry.Get("arsenal.tiersword");
                var portalGun = WeaponRegistry.Get("arsenal.portalgun");

                // Set ARSENAL_BENCH=1 and read Arsenal-index.txt next to BepInEx.
                if (Environment.GetEnvironmentVariable("ARSENAL_BENCH") == "1")
                {
                    var sb = new System.Text.StringBuilder();
                    foreach (var w in WeaponRegistry.All) sb.Append(w.Index).Append(' ').Append(w.Id).AppendLine();
                    // Written under the BepInEx root, and File.WriteAllText replaces any earlier
                    // file.
                    System.IO.File.WriteAllText(System.IO.Path.Combine(Paths.BepInExRootPath, "Arsenal-index.txt"), sb.ToString());
                }

                Log.LogInfo("Enchanted Bow is weapon #" + (bow != null ? bow.Index : -1)
                    + (sword != null ? ", Tier Sword #" + sword.Index : "")
                    + (portalGun != null ? ", Portal Gun #" + portalGun.Index : "") + ".");
            };

            Log.LogInfo("Arsenal " + Version + " loaded.");
        }

        // A mod's other weapons are worth more than its broken one.
        private static void Add(Func<WeaponDefinition> define)
        {
            // define() is called inside the try, so exceptions thrown while building the
            // definition are caught as well as those thrown while registering it.
            try { WeaponRegistry.Add(PickupGlint.Rare(define())); }
            catch (Exception e) { Log.LogError("Couldn't add a weapon: " + e); }
        }
    }
}
