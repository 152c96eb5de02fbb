/*
 * Holds the orbital laser's tuning constants and builds its weapon definition. Define builds a
 * held model of boxes and a disc with a glowing box at the muzzle in the beam colour, files the
 * weapon under godlike with Rarity 1 and two ammo, and hands behaviour to OrbitalLaserBehaviour.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // Mark a point, and a beam comes down and holds it for a moment.
    // Anything standing in it burns.
    internal static class OrbitalLaser
    {
        public const float Delay = 1.2f;
        public const float Width = 1.6f;
        public const float Burn = 0.55f;           // how long the strike lasts
        public const float Dps = 210f;             // per second, for standing in it
        public const float Range = 40f;

        /// <summary>
        /// This colour also tints the muzzle glow in Define, so the held weapon matches the beam.
        /// </summary>
        public static readonly Color Beam = new Color(1f, 0.30f, 0.25f);

        public static WeaponDefinition Define()
        {
            WeaponModel m = new WeaponModel
            {
                Grip = new Vector3(0f, -0.05f, -0.05f),
                Muzzle = new Vector3(0f, 0.05f, 0.38f)
            };
            m.Box(new Vector3(0f, -0.118f, -0.059f), new Vector3(0.07f, 0.234f, 0.09f), 12f, shadow: true);
            m.Box(new Vector3(0f, 0.04f, 0.10f), new Vector3(0.1f, 0.13f, 0.40f), shadow: true);
            m.Disc(new Vector3(0f, 0.18f, -0.02f), 0.20f, 0.05f, shadow: true).Paint("gray");
            m.Box(new Vector3(0f, 0.25f, -0.02f), new Vector3(0.02f, 0.14f, 0.02f), shadow: false);
            m.Glow(new Vector3(0f, 0.05f, 0.32f), new Vector3(0.08f, 0.06f, 0.06f), Beam, 3f, shadow: false);
            var def = new WeaponDefinition("arsenal.orbitallaser", "ORBITAL LASER", VanillaWeapon.Gun)
            {
                Category = "godlike",
                Description = "Mark a spot; a beam from the sky burns it.",
                Rarity = 1,
                Ammo = 2,
                Cooldown = 1.5f,
                Model = m,
                Behaviour = typeof(OrbitalLaserBehaviour)
            };
            // This is display text that repeats Dps by hand. Changing Dps leaves the label
            // unchanged.
            def.Stats.Add("DAMAGE", "210 / S BEAM");
            return def;
        }
    }
}
