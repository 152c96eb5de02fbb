/*
 * Builds the scythe on the katana base. In Configure, Define raises the punch's damage multiplier
 * to 1.5 and sets its force multiplier to 0. ScytheBehaviour then turns each hit into a pull,
 * pushing the damaged victim toward the owner.
 */
using UnityEngine;
using WeaponFramework;
namespace Arsenal
{
    internal static class Scythe
    {
        /// <summary>
        /// Horizontal size of the push toward the owner given to Moves.Push, alongside a fixed 3
        /// upward.
        /// </summary>
        public const float Pull = 13f;

        public static WeaponDefinition Define()
        {
            WeaponModel m = new WeaponModel();
            // The grip sits 0.4 behind the origin; the shaft, 2 long and centred at z 0.35, spans
            // -0.65 to 1.35.
            m.Grip = new Vector3(0f, 0f, -0.4f);
            // The shaft runs on local Z, not up: every weapon points its barrel that way.
            m.Box(new Vector3(0f, 0f, 0.35f), new Vector3(0.055f, 0.06f, 2f), 0f, null, true);
            m.Box(new Vector3(0f, 0f, -0.15f), new Vector3(0.06f, 0.07f, 0.06f), 0f, null, true).Paint("gray");
            // The spine runs straight up off the top of the shaft.
            m.Box(new Vector3(0f, 0.12f, 0.2f), new Vector3(0.05f, 0.2f, 0.05f), 0f, null, true).Paint("gray");
            // The blade: a head at the tip and three boxes angled down and back from it.
            m.Box(new Vector3(0f, 0.04f, 1.36f), new Vector3(0.08f, 0.12f, 0.1f), 0f, null, true);
            m.Box(new Vector3(0f, -0.11f, 1.34f), new Vector3(0.03f, 0.14f, 0.27f), 110f, null, true).Paint("gray");
            m.Box(new Vector3(0f, -0.297f, 1.203f), new Vector3(0.03f, 0.11f, 0.299f), 141f, null, true).Paint("gray");
            m.Box(new Vector3(0f, -0.415f, 0.95f), new Vector3(0.03f, 0.06f, 0.33f), 167f, null, true).Paint("gray");

            WeaponDefinition d = new WeaponDefinition("arsenal.scythe", "SCYTHE", VanillaWeapon.Katana);
            d.Category = "melee";
            d.Description = "Pulls them in instead of knocking them away.";
            d.Rarity = 6;
            d.Ammo = 20;
            d.Cooldown = 0.6f;
            d.Model = m;
            d.Behaviour = typeof(ScytheBehaviour);
            d.ShootSounds = new[] { Snd.Whoosh };
            d.Configure = delegate (Weapon w)
            {
                Hold.Lighter(w);
                PunchForce imp = w.GetComponent<PunchForce>();
                // Skipped when the weapon has no PunchForce.
                if (imp != null) { imp.damageMultiplier = 1.5f; imp.forceMultiplier = 0f; }
            };
            return d;
        }
    }

    internal sealed class ScytheBehaviour : WeaponBehaviour
    {
        public override void OnDamageDealt(Controller victim, float damage, bool killed)
        {
            Vector3 toward = Players.Center(Owner) - Players.Center(victim);
            // The x part is dropped so the pull stays in the y–z plane; under 0.8 apart there is
            // no pull, so a near-zero vector is never normalised.
            toward.x = 0f;
            if (toward.magnitude < 0.8f) return;
            // With toward (0, 0, 3) the push is (0, 3, 13), the same at any distance past 0.8.
            Moves.Push(victim, toward.normalized * Scythe.Pull + Vector3.up * 3f);
            Fx.Slash(Players.Center(victim), -toward, new Color(0.8f, 0.85f, 0.9f), 1.4f, 0.3f);
            Fx.Shake(toward.normalized * 0.4f);
            Sounds.Play(Owner, Snd.HarpoonHit, 0.6f);
        }
    }
}
