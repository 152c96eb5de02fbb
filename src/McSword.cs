using System.Collections.Generic;
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    /// <summary>TIER SWORD: the sword drawn as a flat sprite, rolling a random tier when picked up. Each</summary>
    /// <summary>tier has its own picture, damage and cooldown, and the top tier kills in one hit.</summary>
    internal static class McSword
    {
        /// <summary>The sprite of each tier.</summary>
        public static readonly string[] Tiers = { "sword_tier0", "sword_tier1", "sword_tier2", "sword_tier3", "sword_tier4", "sword_tier5" };

        /// <summary>What each tier is called on its pickup and when it is announced. A language can override</summary>
        /// <summary>them under <c>tiersword.tierN</c>.</summary>
        public static readonly string[] Labels = BuildLabels();
        private static string[] BuildLabels()
        {
            var labels = new string[Tiers.Length];
            for (int i = 0; i < labels.Length; i++)
                labels[i] = Private.Name("tiersword.tier" + i, "TIER " + (i + 1) + " SWORD");
            return labels;
        }

        /// <summary>Weak ones are about three times as likely as strong ones, and the best alone is rare.</summary>
        private static readonly int[] weights = { 30, 18, 15, 25, 9, 3 };

        public static readonly float[] Damage = { 0.6f, 0.75f, 0.95f, 0.5f, 1.25f, 0f };
        /// <summary>
        /// Cooldown entries multiply the weapon's base cooldown.
        /// </summary>
        public static readonly float[] Cooldown = { 1f, 1f, 1f, 0.55f, 1f, 1f };          // tier 4: two swings a swing's wait

        public static readonly Vector2 Grip = new Vector2(-0.28f, -0.28f);

        /// <summary>The sprite's scale and its extra rotation.</summary>
        public const float Size = 1.2f;
        public const float Angle = 45f;
        /// <summary>The best tier, which kills in one hit.</summary>
        public const int TopTier = 5;

        /// <summary>Set when the test file holding a tier number is present.</summary>
        public static bool Testing;

        /// <summary>Each pickup's tier, keyed by the owner it is headed to, until OnEquip picks it up.</summary>
        public static readonly Dictionary<Fighting, int> Incoming = new Dictionary<Fighting, int>();

        /// <summary>The tier a weapon on its way out should stay at.</summary>
        public static int Leaving = -1;

        public static bool Available
        {
            get
            {
                // The mode needs both its language section and every tier sprite.
                if (Private.Name("tiersword", null) == null) return false; // language section missing
                foreach (string tier in Tiers)
                    if (Private.Sprite(tier) == null) return false; // no art, no mode
                return true;
            }
        }

        /// <summary>
        /// Out-of-range tiers are clamped to the nearest real sprite.
        /// </summary>
        public static Texture2D Picture(int tier) => Private.Sprite(Tiers[Mathf.Clamp(tier, 0, Tiers.Length - 1)]);

        /// <summary>A random tier by weight; a tier number in the test file forces it.</summary>
        public static int Roll()
        {
            try
            {
                string path = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "Arsenal-sword-tier.txt");
                // Testing follows the file's presence even when its text is not a number.
                Testing = System.IO.File.Exists(path);
                if (Testing && int.TryParse(System.IO.File.ReadAllText(path).Trim(), out int forced))
                    return Mathf.Clamp(forced, 0, Tiers.Length - 1);
            }
            catch (System.Exception) { }
            int total = 0;
            foreach (int w in weights) total += w;
            // Walking the weights: a pick of 50 passes tier 0 (30) and tier 1 (18) and lands on
            // tier 2.
            int pick = Random.Range(0, total);
            for (int i = 0; i < weights.Length; i++)
            {
                if (pick < weights[i]) return i;
                pick -= weights[i];
            }
            // Only reached if the weights were empty or all zero.
            return 0;
        }

        public static WeaponDefinition Define()
        {
            // The sword's own swing and hit sounds.
            var sweep = Mc.Sounds("sword_sweep");
            var hits = Mc.Sounds("sword_hit");
            var def = new WeaponDefinition("arsenal.tiersword", Private.Name("tiersword", "TIER SWORD"), VanillaWeapon.Sword)
            {
                Category = "melee",
                Description = Private.Name("tiersword.desc", "Random tier: weak ones often, strong ones rarely; the rarest kills in one hit."),
                Rarity = 6,
                Behaviour = typeof(McSwordBehaviour),
                ShootSounds = sweep,
            };
            def.Stats.Add("DAMAGE", "0.5X TO 1.25X SWORD");
            def.ConfigureModel = go =>
            {
                Transform hand = Mc.HandPosition(go.transform);
                Mc.HideModel(go.transform);
                // The held model starts at tier 2's picture until OnEquip shows the rolled tier.
                Mc.Flat(go.transform, Picture(2), Size, Angle, Grip,
                    hand != null ? hand.localPosition : Vector3.zero);
            };
            def.Configure = w =>
            {
                var force = w.GetComponent<PunchForce>();
                if (force != null && hits != null) force.clips = hits; // the hits are the sword's own
            };
            def.ConfigurePickup = p =>
            {
                Mc.HideModel(p.transform);
                Mc.Flat(p.transform, Picture(2), Size, Angle, Vector2.zero, spin: false);
                p.AddComponent<McSwordPickup>();
            };
            return def;
        }
    }

    /// <summary>A tier sword on the ground, showing the tier it carries.</summary>
    internal sealed class McSwordPickup : MonoBehaviour
    {
        /// <summary>A thrown or dropped sword keeps the tier it had.</summary>
        private void Awake()
        {
            // Leaving below zero means a fresh pickup, left for Start to roll.
            if (McSword.Leaving < 0) return;
            Tier = McSword.Leaving;
            if (McSword.Testing) Plugin.Log.LogInfo("Tier sword thrown or dropped: still " + McSword.Labels[Tier] + ".");
        }

        /// <summary>A fresh pickup rolls its own tier and shows it.</summary>
        private void Start()
        {
            // Start runs after Awake, so a tier kept from a drop is not rerolled.
            if (Tier < 0) Tier = McSword.Roll();
            var sprite = GetComponentInChildren<FlatSprite>(true);
            if (sprite != null) sprite.Show(McSword.Picture(Tier));
        }

        public int Tier = -1;
    }

    internal sealed class McSwordBehaviour : WeaponBehaviour
    {
        public int Tier = 2;
        private float baseCd = -1f;
        private string baseName;

        public override void OnEquip()
        {
            // The tier the pickup showed, or a fresh roll.
            var fighter = Fighting;
            // A waiting tier for this fighter wins; otherwise the sword rolls its own.
            Tier = fighter != null && McSword.Incoming.TryGetValue(fighter, out int incoming)
                ? incoming : McSword.Roll();
            // The entry is used once, so the next pickup does not inherit it.
            if (fighter != null) McSword.Incoming.Remove(fighter);
            var sprite = GetComponentInChildren<FlatSprite>(true);
            if (sprite != null) sprite.Show(McSword.Picture(Tier));
            // Each tier's own cooldown, scaled from the weapon's base one.
            if (baseCd < 0f) baseCd = Weapon.cd;
            Weapon.cd = baseCd * McSword.Cooldown[Tier];
            if (baseName == null) baseName = gameObject.name;
            // The name carries the sibling position and the sword's tier.
            gameObject.name = transform.GetSiblingIndex() + " " + McSword.Labels[Tier];
        }

        public override float ModifyDamage(Controller victim, float damage) =>
            Tier == McSword.TopTier ? 100000f : damage * McSword.Damage[Tier];
    }
}
