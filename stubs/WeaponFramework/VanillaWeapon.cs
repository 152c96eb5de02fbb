// Small working replacement for WeaponFramework's vanilla weapon names (VanillaWeapon, Vanilla.Index), written from its callers.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeaponFramework
{
    /// <summary>The game's own weapons, by name. The zero member (default) is the Pistol.</summary>
    public enum VanillaWeapon
    {
        Pistol = 0, Sword = 1, Shotgun = 2, Rifle = 3, Uzi = 4, Sniper = 5, Bat = 6, Katana = 7, Shield = 8,
        Revolver = 9, Minigun = 10, RocketLauncher = 11, GrenadeLauncher = 12, Bow = 13, SledgeHammer = 14,
        Flamethrower = 15, LaserRifle = 16, SnakeBall = 17, Sawblade = 18, ZSpear = 19, Grenade = 20,
        TimeBomb = 21, Bomb = 22, Madsplode = 23, Redbull = 24, SmallShotgun = 25, AssaultRifle = 26,

        // Aliases and other spellings, each mapped by name to one of the above.
        Gun = 100, Handgun = 101, PISTOL = 102, Bazooka = 103, Rocket = 104, RevolverProjectile = 105,
        Toss = 106, SHOTGUN = 107, SWORD = 108,
    }

    internal static class Vanilla
    {
        private static readonly string[] Names =
        {
            "Pistol", "Sword", "Shotgun", "Rifle", "Uzi", "Sniper", "Bat", "Katana", "Shield", "Revolver",
            "Minigun", "RocketLauncher", "GrenadeLauncher", "Bow", "SledgeHammer", "Flamethrower", "LaserRifle",
            "SnakeBall", "Sawblade", "ZSpear", "Grenade", "TimeBomb", "Bomb", "Madsplode", "Redbull",
            "SmallShotgun", "AssaultRifle",
        };

        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Gun", "Pistol" }, { "Handgun", "Pistol" }, { "Bazooka", "RocketLauncher" }, { "Rocket", "RocketLauncher" },
            { "RevolverProjectile", "Revolver" }, { "Toss", "Grenade" },
        };

        /// <summary>The game's canonical name of a vanilla weapon ("Pistol" for Gun, ...).</summary>
        public static string Name(VanillaWeapon w)
        {
            string n = Enum.IsDefined(typeof(VanillaWeapon), w) ? w.ToString() : "Pistol";
            if (Aliases.TryGetValue(n, out string canon)) n = canon;
            foreach (string s in Names) if (string.Equals(s, n, StringComparison.OrdinalIgnoreCase)) return s;
            return "Pistol";
        }

        /// <summary>The game index of a vanilla weapon: found by name among Weapons.Held ("&lt;index&gt; &lt;Name&gt;"),
        /// else the fixed vanilla order.</summary>
        public static int Index(VanillaWeapon w)
        {
            string n = Name(w);
            List<GameObject> held = Weapons.Held;
            if (held != null)
            {
                for (int i = 0; i < held.Count; i++)
                {
                    GameObject go = held[i];
                    if (go == null) continue;
                    if (string.Equals(StripIndex(go.name), n, StringComparison.OrdinalIgnoreCase)) return i;
                }
            }
            int k = Array.IndexOf(Names, n);
            return k < 0 ? 0 : k;
        }

        /// <summary>"12 Grenade Launcher" -> "Grenade Launcher"; names without a leading number are kept.</summary>
        internal static string StripIndex(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            int sp = name.IndexOf(' ');
            if (sp > 0 && int.TryParse(name.Substring(0, sp), out _)) name = name.Substring(sp + 1);
            return name.Replace(" ", "");
        }
    }
}
