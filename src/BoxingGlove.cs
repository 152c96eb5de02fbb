/*
 * Defines a pistol-shaped melee weapon whose glove, cuff and rod are named model parts moved at
 * runtime. OnAttack restarts the punch timer t, and Update advances it over 0.32 s while
 * repositioning the parts through Pose. During the early part of the punch, TryHit sweeps a line
 * from the weapon to the glove. OnEquip must run first to find the parts; any missing part is
 * skipped.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // Boxing Glove.
    // Melee: tiny damage, big push, short stun.
    // A glove on a rod shoots out of a pistol body.
    internal static class BoxingGlove
    {
        public static readonly Color Red = new Color(0.85f, 0.10f, 0.08f);
        public const float Reach = 1.2f;
        public const float Push = 60f;
        public const float Damage = 6f;

        public static WeaponDefinition Define()
        {
            WeaponModel model = new WeaponModel { Grip = new Vector3(0f, -0.04f, -0.12f) };
            model.Box(new Vector3(0f, -0.122f, -0.138f), new Vector3(0.07f, 0.216f, 0.09f), 12f); // grip
            model.Box(new Vector3(0f, 0f, 0.02f), new Vector3(0.09f, 0.13f, 0.36f));              // body
            model.Box(new Vector3(0f, 0f, 0.30f), new Vector3(0.025f, 0.025f, 0.3f), 0f, null, false)
                .Paint("gray").Named("rod"); // punch rod, scaled on extend
            model.Ball(new Vector3(0f, 0f, 0.52f), 0.3f, Red, false).Named("glove");
            model.Box(new Vector3(0f, 0.02f, 0.40f), new Vector3(0.09f, 0.18f, 0.08f), 0f, Red, false).Named("cuff");

            WeaponDefinition def = new WeaponDefinition("arsenal.boxingglove", "BOXING GLOVE", VanillaWeapon.Bat);
            def.Category = "melee";
            def.Description = "Tiny damage, huge knockback.";
            def.Stats.Add("DAMAGE", "6, HUGE PUSH");
            def.Rarity = 8;
            def.Ammo = 20;
            def.Cooldown = 0.4f;
            def.Model = model;
            def.Behaviour = typeof(BoxingGloveBehaviour);
            def.DrawSounds = new AudioClip[] { Snd.Grab };
            return def;
        }
    }

    internal sealed class BoxingGloveBehaviour : WeaponBehaviour
    {
        /// <summary>
        /// Found by name in OnEquip; each may be null.
        /// </summary>
        private Transform glove, cuff, rod;
        private float t = 1f;        // punch progress, 1 = at rest
        /// <summary>
        /// Set once the sweep finds any player, which ends hit checks for this punch.
        /// </summary>
        private bool hitThisPunch;

        public override void OnEquip()
        {
            glove = transform.Find("glove");
            cuff = transform.Find("cuff");
            rod = transform.Find("rod");
            t = 1f;
            Pose(0f);
        }

        public override bool OnAttack()
        {
            t = 0f;
            hitThisPunch = false;
            Sounds.Play(Owner, Snd.Boing, 0.9f);
            return true;
        }

        private void Update()
        {
            if (t >= 1f) { return; }
            // t runs from 0 to 1 over 0.32 s.
            t = Mathf.Min(1f, t + Time.deltaTime / 0.32f);

            // ease out to max distance, then snap back with a little overshoot
            float ext;
            // Extension rises on a quarter sine to 1 at t = 0.2, then falls on a quarter cosine
            // with a ±10% wobble. At t = 0.6 the cosine gives 0.707 and the wobble about 0.925, so
            // ext ≈ 0.654 and the glove is about 0.78 out.
            if (t < 0.2f) { ext = Mathf.Sin(t / 0.2f * Mathf.PI * 0.5f); }
            else { ext = Mathf.Max(0f, Mathf.Cos((t - 0.2f) / 0.8f * Mathf.PI * 0.5f)) * (1f + 0.1f * Mathf.Sin(t * 30f)); }

            Pose(ext);
            // Hits are checked only while t < 0.35, roughly the first 0.11 s, and only while the
            // weapon is held.
            if (!hitThisPunch && t < 0.35f && IsHeld) { TryHit(); }
        }

        private void Pose(float ext)
        {
            float reach = BoxingGlove.Reach * ext;
            if (glove != null) { glove.localPosition = new Vector3(0f, 0f, 0.52f + reach); }
            if (cuff != null) { cuff.localPosition = new Vector3(0f, 0.02f, 0.40f + reach); }
            if (rod != null)
            {
                // The rod is centred halfway along the reach and its z scale grows by the full
                // reach. Its scale matches the model's 0.3 length at rest, so it keeps joining the
                // body and the glove.
                rod.localPosition = new Vector3(0f, 0f, 0.30f + reach * 0.5f);
                rod.localScale = new Vector3(0.025f, 0.025f, 0.30f + reach);
            }
        }

        private void TryHit()
        {
            if (glove == null) { return; }
            Vector3 from = transform.position, to = glove.position;
            from.x = 0f; to.x = 0f;   // melee reach follows the fight's movement axis
            // The sweep has radius 0.3. Every player returned in this pass is handled, so one
            // punch can hit several players.
            foreach (PlayerHit h in Hits.AlongLine(Owner, from, to, 0.3f))
            {
                Vector3 dir = (Aim + Vector3.up * 0.25f).normalized;
                hitThisPunch = true;
                if (!Hits.Damage(Owner, h, BoxingGlove.Damage, dir, BoxingGlove.Push, true))
                {
                    // A hit that deals no damage skips the stun and effects and moves t straight
                    // to the retract phase.
                    t = Mathf.Max(t, 0.2f);   // no damage dealt: go straight to the retract
                    continue;
                }
                Status.Stun(h.Victim, 0.35f);
                Sounds.Play(Owner, Snd.Punch, 1f);

                // comic-book pow burst
                for (int i = 0; i < 6; i++)
                {
                    // Six rays 60° apart around the x axis, each jittered by up to 10°, are drawn
                    // from 0.25 to 0.8 around the glove.
                    Vector3 q = Quaternion.AngleAxis(i * 60f + UnityEngine.Random.Range(-10f, 10f), Vector3.right) * Vector3.up;
                    Fx.Line("WF Pow", to + q * 0.25f, to + q * 0.8f, new Color(1f, 0.9f, 0.3f), 0.09f, 0.22f, 2.2f);
                }
                Fx.Flash(to, Color.white, 1f, 0.12f);
                Fx.Shake(Aim * 0.6f);
            }
        }
    }
}
