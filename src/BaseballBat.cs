/*
 * Defines a charge-up melee bat built on the framework's vanilla bat, and the behaviour that
 * scales each hit by how long the attack was held. OnAttack copies the live Charge into
 * swungCharge when the swing starts. ModifyDamage and OnDamageDealt then read that copy, so a hit
 * uses the charge from the moment of the swing. At full charge, ModifyDamage records the victim in
 * HomeRunApi's static fields and predicts whether the hit is lethal; OnDamageDealt uses that
 * prediction to pick the finishing sound.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // The Home Run Bat.
    // Charge up by holding the button, release to swing, full charge sends the victim
    // flying high for a home run.
    internal static class BaseballBat
    {
        /// <summary>
        /// Threshold for a home run, compared against swungCharge in both ModifyDamage and
        /// OnDamageDealt.
        /// </summary>
        public const float FullCharge = 0.95f;

        public static WeaponDefinition Define()
        {
            WeaponModel model = new WeaponModel { Grip = new Vector3(0f, 0f, -0.05f) };
            model.Box(new Vector3(0f, 0f, -0.31f), new Vector3(0.075f, 0.085f, 0.05f)); // knob
            model.Box(new Vector3(0f, 0f, -0.05f), new Vector3(0.05f, 0.055f, 0.5f)).Paint("gray"); // handle
            model.Box(new Vector3(0f, 0f, 0.36f), new Vector3(0.06f, 0.07f, 0.35f));
            model.Box(new Vector3(0f, 0f, 0.66f), new Vector3(0.075f, 0.1f, 0.3f));
            model.Box(new Vector3(0f, 0f, 0.95f), new Vector3(0.085f, 0.125f, 0.32f));
            model.Box(new Vector3(0f, 0f, 1.13f), new Vector3(0.08f, 0.1f, 0.06f)); // barrel, fat end

            WeaponDefinition def = new WeaponDefinition("arsenal.baseballbat", "BASEBALL BAT", VanillaWeapon.Bat);
            def.Category = "melee";
            def.Description = "Hold attack to wind up a home run.";
            def.Stats.Add("DAMAGE", "0.8X TO 1.8X PUNCH");
            def.Rarity = 12;
            def.Ammo = 20;
            def.ChargeTime = 0.8f;
            def.Model = model;
            def.Behaviour = typeof(BaseballBatBehaviour);
            def.DrawSounds = new AudioClip[] { Snd.Grab };
            def.ShootSounds = new AudioClip[] { Snd.HeavyWhoosh };
            // Runs on the created Weapon: raises its swing force and swaps the PunchForce hit
            // clips for the bat_hit sound, with Snd.BatHit as the fallback.
            def.Configure = delegate(Weapon w)
            {
                w.swingForceMultiplier = 6f;

                PunchForce pf = w.GetComponent<PunchForce>();
                if (pf != null) { pf.clips = new AudioClip[] { Private.Sound("bat_hit", Snd.BatHit) }; }
            };
            return def;
        }
    }

    /// <summary>
    /// Shared record of the latest home runs. The LastLaunch fields are set on every full-charge
    /// hit; LastVictim and LastTime are set only when that hit is judged lethal. Both times use
    /// Time.unscaledTime and start at -1000.
    /// </summary>
    public static class HomeRunApi
    {
        public static Controller LastVictim;
        public static Controller LastLaunchVictim;
        public static float LastTime = -1000f;
        public static float LastLaunchTime = -1000f;
    }

    internal sealed class BaseballBatBehaviour : WeaponBehaviour
    {
        /// <summary>
        /// Charge captured at OnAttack; hits during the same swing read this value, not the live
        /// Charge.
        /// </summary>
        private float swungCharge;
        /// <summary>
        /// Limits the full-charge ding to once per hold; OnAttackReleased clears it.
        /// </summary>
        private bool dinged;
        private bool lethalHomeRun;

        public override void OnAttackHeld(float seconds)
        {
            // ding once when fully charged
            if (Charge >= 0.999f && !dinged)
            {
                dinged = true;
                Sounds.Play(Owner, Snd.ChargeDing, 0.8f);
                Fx.Flash(Muzzle, Color.white, 0.9f, 0.18f);
            }
        }

        public override void OnAttackReleased(float heldFor)
        {
            dinged = false;
        }

        public override bool OnAttack()
        {
            swungCharge = Charge;
            PunchForce pf = GetComponent<PunchForce>();
            if (pf != null)
            {
                // Lerp maps charge 0..1 to damage 0.8x..1.8x and force 3x..7x, so a half charge
                // gives 1.3x damage and 5x force.
                pf.damageMultiplier = Mathf.Lerp(0.8f, 1.8f, swungCharge);
                pf.forceMultiplier = Mathf.Lerp(3f, 7f, swungCharge);
            }
            return false;
        }

        public override float ModifyDamage(Controller victim, float damage)
        {
            // Reset first, so a weak hit after a lethal home run does not reuse the old flag.
            lethalHomeRun = false;
            if (swungCharge < BaseballBat.FullCharge || victim == null) { return damage; }

            HealthHandler health = victim.GetComponent<HealthHandler>();
            float maxHealth = health != null && health.bossHealthZ > 0f ? health.bossHealthZ : 100f;
            // Converts raw damage to the victim's health scale. With OptionsHolder.HP at 100 and
            // no boss health, 20 stays 20; at HP 200 it becomes 10; bossHealthZ 200 also halves
            // it. HP is floored at 1 to avoid dividing by zero.
            float dealt = damage * 100f / Mathf.Max(1, OptionsHolder.HP) * 100f / maxHealth;
            HomeRunApi.LastLaunchVictim = victim;
            HomeRunApi.LastLaunchTime = Time.unscaledTime;
            // A hit counts as lethal only when a HealthHandler exists and the scaled damage would
            // take health to zero or below. The damage itself is returned unchanged.
            if (health != null && health.health - dealt <= 0f)
            {
                lethalHomeRun = true;
                HomeRunApi.LastVictim = victim;
                HomeRunApi.LastTime = Time.unscaledTime;
                Plugin.Log.LogInfo("Home run: P" + (victim.playerID + 1).ToString() + " launched.");
            }
            return damage;
        }

        public override void OnDamageDealt(Controller victim, float damage, bool killed)
        {
            Vector3 aim = Aim;
            Vector3 center = Players.Center(victim);
            // Knockback tilts the aim upward and grows with charge: 4 at no charge, 11 at half,
            // and 17.3 at the 0.95 threshold.
            Moves.Push(victim, (aim + Vector3.up * 0.6f).normalized * Mathf.Lerp(4f, 18f, swungCharge));
            if (swungCharge >= BaseballBat.FullCharge)
            {
                // Plays the kill variant if either the prediction from ModifyDamage or the
                // framework's killed flag says the victim died.
                Sounds.Play(Owner, lethalHomeRun || killed ? Private.Sound("home_run_kill", Snd.HomeRun) : Snd.HomeRun, 1f);
                Fx.Flash(center, Color.white, 2.2f, 0.25f);
                Blast.Ring(center, 2.2f, new Color(1f, 0.9f, 0.5f), 0.3f);
                Fx.Shake(aim * 1.1f);
                return;
            }
            // Hits below full charge only get a lighter screen shake.
            Fx.Shake(aim * 0.35f);
        }
    }
}
