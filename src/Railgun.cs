/*
 * Builds the railgun: Define lays out the model's boxes and glows and the definition, naming
 * RailgunBehaviour as its behaviour. While the attack is held, the behaviour raises a hum and
 * muzzle sparks with Charge. OnAttack fires one piercing beam whose damage, knockback, visuals and
 * recoil all scale with charge, then stops the hum.
 */
using UnityEngine;
using WeaponFramework;
namespace Arsenal
{
    internal static class Railgun
    {
        /// <summary>
        /// Farthest the beam can reach, passed to Moves.Clearance.
        /// </summary>
        public const float Range = 60f;
        public const float MinDamage = 30f;
        public const float MaxDamage = 95f;
        /// <summary>
        /// Radius of the line used both for breaking objects and for finding players.
        /// </summary>
        public const float Width = 0.35f;
        public static readonly Color Beam = new Color(0.55f, 0.75f, 1f);

        public static WeaponDefinition Define()
        {
            WeaponModel m = new WeaponModel();
            m.Grip = new Vector3(0f, -0.12f, -0.15f);
            m.Muzzle = new Vector3(0f, 0.05f, 1.3f);
            m.Box(new Vector3(0f, -0.16f, -0.16f), new Vector3(0.07f, 0.2f, 0.09f), 12f, null, true);
            m.Box(new Vector3(0f, -0.057f, -0.473f), new Vector3(0.07f, 0.17f, 0.494f), -6f, null, true);
            m.Box(new Vector3(0f, 0f, 0f), new Vector3(0.1f, 0.16f, 0.6f), 0f, null, true);
            m.Box(new Vector3(0f, 0.09f, 0.75f), new Vector3(0.06f, 0.04f, 1.1f), 0f, null, true);
            m.Box(new Vector3(0f, 0.01f, 0.75f), new Vector3(0.06f, 0.04f, 1.1f), 0f, null, true);
            // Four glowing blocks along the barrel at z 0.42, 0.64, 0.86 and 1.08.
            for (int i = 0; i < 4; i++)
                m.Glow(new Vector3(0f, 0.05f, 0.42f + i * 0.22f), new Vector3(0.08f, 0.13f, 0.06f), Beam, bright: 2f, shadow: true);
            m.Box(new Vector3(0f, 0.15f, -0.05f), new Vector3(0.06f, 0.06f, 0.3f), 0f, null, true).Paint("gray");
            m.Box(new Vector3(0f, 0.101f, -0.05f), new Vector3(0.04f, 0.067f, 0.07f), 0f, null, true);

            WeaponDefinition d = new WeaponDefinition("arsenal.railgun", "RAILGUN", VanillaWeapon.Sniper);
            d.Category = "rifles";
            d.Description = "Hold to charge. The beam goes through everyone.";
            // Display text only; keep it in step with MinDamage, MaxDamage and ChargeTime.
            d.Stats.Add("DAMAGE", "30 TO 95, PIERCES");
            d.Stats.Add("FIRE RATE", "CHARGE 1.1 S");
            d.Rarity = 3;
            d.Ammo = 4;
            d.Cooldown = 0.6f;
            d.ChargeTime = 1.1f;
            d.Model = m;
            d.Behaviour = typeof(RailgunBehaviour);
            return d;
        }
    }

    internal sealed class RailgunBehaviour : WeaponBehaviour
    {
        private AudioSource hum;
        private float sparkAt;

        public override void OnAttackHeld(float seconds)
        {
            if (Charge <= 0f) return;
            // Added once and reused; spatialBlend 0 plays it as flat 2D sound.
            if (hum == null)
            {
                hum = gameObject.AddComponent<AudioSource>();
                hum.clip = Snd.RailCharge;
                hum.playOnAwake = false;
                hum.spatialBlend = 0f;
            }
            // The clip only starts while Charge is below 0.2, so if it finishes later in the
            // charge it is not restarted.
            if (!hum.isPlaying && Charge < 0.2f) { hum.time = 0f; hum.Play(); }
            hum.volume = 0.25f + 0.5f * Charge;
            if (Time.time >= sparkAt)
            {
                // Spark interval shrinks from 0.14 s to 0.05 s as Charge rises.
                sparkAt = Time.time + Mathf.Lerp(0.14f, 0.05f, Charge);
                Fx.Flash(Muzzle + Random.insideUnitSphere * 0.15f, Railgun.Beam, 0.3f + 0.7f * Charge, 0.12f);
            }
        }

        public override void OnAttackReleased(float heldFor) { StopHum(); }
        public override void OnUnequip() { StopHum(); }
        private void StopHum() { if (hum != null) hum.Stop(); }

        public override bool OnAttack()
        {
            // Floored at 0.15, so an uncharged shot still deals Lerp(30, 95, 0.15) = 39.75 damage.
            float charge = Mathf.Max(0.15f, Charge);
            Vector3 aim = Aim;
            Vector3 muzzle = Muzzle;
            bool gate;
            // Clearance is measured from the owner's centre, so the end point is built from there
            // rather than from the muzzle.
            float clear = Moves.Clearance(Owner, aim, Railgun.Range, out gate);
            Vector3 end = Players.Center(Owner) + aim * clear;
            // If the end lies less than 0.5 ahead of the muzzle, as when pressed against a wall,
            // it is moved 0.5 ahead so the beam keeps its length and direction.
            if (Vector3.Dot(end - muzzle, aim) < 0.5f) end = muzzle + aim * 0.5f;
            // At charge 0.5: 62.5 damage, knockback 10, beam life 0.34 s and recoil 6.
            float damage = Mathf.Lerp(Railgun.MinDamage, Railgun.MaxDamage, charge);
            // Breaking reaches 0.4 past the end to touch whatever stopped the beam; every player
            // along the line is hit, which is how the beam pierces.
            Hits.BreakAlong(muzzle, end + aim * 0.4f, Railgun.Width, damage, Owner);
            foreach (PlayerHit hit in Hits.AlongLine(Owner, muzzle, end, Railgun.Width, valuables: false))
                if (Hits.Damage(Owner, hit, damage, aim, Mathf.Lerp(4f, 16f, charge)))
                    Fx.Flash(hit.Point, Color.white, 1.2f, 0.2f);
            float life = Mathf.Lerp(0.18f, 0.5f, charge);
            Fx.Line("WF Rail", muzzle, end, Railgun.Beam, life, 0.45f, 2f);
            Fx.Line("WF RailCore", muzzle, end, Color.white, life * 0.3f, 0.3f, 2.8f);
            Fx.Flash(muzzle, Railgun.Beam, 1f + charge, 0.2f);
            Fx.Flash(end, Railgun.Beam, 0.8f + charge, 0.25f);
            if (gate) Blast.Ring(end, 1.2f + charge, Railgun.Beam);
            if (charge > 0.6f)
            {
                RareFx.Sparks(end, Railgun.Beam, 6 + Mathf.RoundToInt(4f * charge), 1.2f + charge);
                RareFx.Sparks(muzzle, Railgun.Beam, 4, 0.9f + 0.4f * charge, 0.2f, aim * 0.8f);
            }
            Sounds.Play(Owner, Snd.RailFire, 0.6f + 0.4f * charge);
            Moves.Push(Owner, -aim * Mathf.Lerp(2f, 10f, charge));
            Fx.Shake(aim * Mathf.Lerp(0.3f, 1.2f, charge));
            StopHum();
            return true;
        }
    }
}
