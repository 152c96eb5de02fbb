/*
 * Defines a melee weapon built on the vanilla bat and the behaviour that adds a lightning strike
 * after each swing. Define assembles a box-and-glow model, then returns a definition whose
 * Configure callback tunes the spawned weapon's swing and punch. ThorsHammerBehaviour.AfterAttack
 * picks at most one target, then applies the bolt's damage, a stun and its effects. The Bolt color
 * is shared by the model's glow bands and those effects.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    internal static class ThorsHammer
    {
        /// <summary>
        /// Shared by the model's glow bands and by every strike effect in ThorsHammerBehaviour, so
        /// changing it recolors both.
        /// </summary>
        public static readonly Color Bolt = new Color(0.6f, 0.85f, 1f);

        public static WeaponDefinition Define()
        {
            // Mjolnir in pixel form: a long haft with a heavy double head at the top.
            var m = new WeaponModel { Grip = new Vector3(0f, 0f, -0.15f) };

            // The haft, capped with a metal end.
            m.Box(new Vector3(0f, 0f, 0.10f), new Vector3(0.06f, 0.065f, 0.70f), 0f);
            // Centered at z -0.274 with depth 0.072, the cap spans -0.31 to -0.238, while the
            // 0.70-deep haft around z 0.10 ends at -0.25, so the cap overlaps the haft's end.
            m.Box(new Vector3(0f, 0f, -0.274f), new Vector3(0.08f, 0.08f, 0.072f), 0f).Paint("gray");

            // Two-sided head with glowing bands, clear of the haft.
            m.Box(new Vector3(0f, 0f, 0.55f), new Vector3(0.20f, 0.38f, 0.32f), 0f).Named("head");
            m.Glow(new Vector3(0f, 0f, 0.55f), new Vector3(0.26f, 0.06f, 0.33f), Bolt, 2.2f);
            m.Glow(new Vector3(0f, 0f, 0.55f), new Vector3(0.06f, 0.45f, 0.33f), Bolt, 2.2f);
            // The gray plates sit at y ±0.197 with thickness 0.037, spanning about 0.18 to 0.22 on
            // each side, just outside the head's ±0.19 half-height.
            m.Box(new Vector3(0f,  0.197f, 0.55f), new Vector3(0.24f, 0.037f, 0.33f), 0f).Paint("gray");
            m.Box(new Vector3(0f, -0.197f, 0.55f), new Vector3(0.24f, 0.037f, 0.33f), 0f).Paint("gray");

            return new WeaponDefinition("arsenal.thorshammer", "THOR'S HAMMER", VanillaWeapon.Bat)
            {
                Category = "godlike",
                Description = "Every swing calls lightning on the nearest enemy in front.",
                Stats = { { "DAMAGE", "2.4X PUNCH + 34 BOLT" } },
                Rarity = 1,
                Ammo = 8,
                Cooldown = 0.8f,
                Model = m,
                Behaviour = typeof(ThorsHammerBehaviour),
                DrawSounds = new[] { Snd.Grab },
                ShootSounds = new[] { Snd.HeavyWhoosh },
                Configure = weapon =>
                {
                    Hold.Lighter(weapon);
                    weapon.swingForceMultiplier = 6f;
                    // The punch tuning is skipped when the weapon has no PunchForce component.
                    var punch = weapon.GetComponent<PunchForce>();
                    if (punch != null)
                    {
                        punch.damageMultiplier = 2.4f;
                        punch.forceMultiplier = 2f;
                        punch.clips = new[] { Snd.Punch };
                    }
                }
            };
        }
    }

    internal sealed class ThorsHammerBehaviour : WeaponBehaviour
    {
        public override void AfterAttack()
        {
            Controller target = null;
            // Starts as the 14-unit search radius and shrinks to each accepted candidate's
            // distance, so the loop ends holding the closest player in range.
            float best = 14f;
            foreach (var other in Players.Alive)
            {
                if (other == Owner) continue;
                var to = Players.Center(other) - Players.Center(Owner);
                // A candidate must be both closer than the current best and within 50 degrees of
                // the aim: a player 10 away at 60 degrees is skipped even when nobody else
                // qualifies.
                if (to.magnitude >= best || Vector3.Angle(Aim, to) >= 50f) continue;
                best = to.magnitude;
                target = other;
            }
            // With no qualifying target, the swing gets no lightning at all.
            if (target == null) return;

            var at = Players.Center(target);
            // The bolt starts 18 units above the target, shifted up to 2 either way in z, so it
            // arrives slightly slanted.
            Tesla.Lightning(at + Vector3.up * 18f + new Vector3(0f, 0f, Random.Range(-2f, 2f)), at, 0.3f);
            var body = target.GetComponentInChildren<Torso>();
            // Damage needs a Torso somewhere under the target; the stun and effects below still
            // run without one.
            if (body != null)
                Hits.Damage(Owner, new PlayerHit { Victim = target, Part = body.GetComponent<BodyPart>(), Point = at },
                            34f, Vector3.down, 4f);
            Status.Stun(target, 0.6f);
            Fx.Flash(at, Color.white, 2.4f, 0.15f);
            Blast.Ring(at, 2f, ThorsHammer.Bolt, 0.25f);
            RareFx.Bloom(at, ThorsHammer.Bolt, 3f, 0.3f);
            RareFx.Sparks(at, ThorsHammer.Bolt, 9, 2f, 0.3f);
            Sounds.Play(Owner, Snd.Zap, 1f);
            Sounds.Play(Owner, Snd.Slam, 0.6f);
            Fx.Shake(Vector3.down * 0.9f);
        }
    }
}
