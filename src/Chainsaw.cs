/*
 * Defines a held cutting weapon. Define builds the model with named tooth strips and lowers the
 * wielder's movement multiplier. ChainsawBehaviour starts a looping engine sound on equip and
 * treats a held attack as revving. Its Update ramps the sound and jiggles the teeth. While
 * revving, it also burns fuel and deals damage in fixed ticks along a short line in front of the
 * blade, and it calls Drop when the fuel runs out.
 */
namespace Arsenal
{
    using UnityEngine;
    using WeaponFramework;

    // The punishment is mobility rather than a charge time.
    internal static class Chainsaw
    {
        public const float Tick = 0.08f;
        /// <summary>
        /// At one hit of 6 every 0.08 s, a target in the cut takes 6 / 0.08 = 75 per second, which
        /// matches the figure in the stats.
        /// </summary>
        public const float Damage = 6f;
        /// <summary>
        /// Seconds of revving before the saw is dropped; OnEquip refills it every time.
        /// </summary>
        public const float Fuel = 6f;
        /// <summary>
        /// The z centre shared by the bar and both tooth strips; Update moves the strips back and
        /// forth around it.
        /// </summary>
        public const float Teeth = 0.47f;

        public static WeaponDefinition Define()
        {
            var m = new WeaponModel { Grip = new Vector3(0f, -0.04f, -0.25f), Muzzle = new Vector3(0f, 0f, 1.10f) };
            m.Box(new Vector3(0f, 0.12f, -0.291f), new Vector3(0.07f, 0.06f, 0.222f), 0f);
            m.Box(new Vector3(0f, 0f, -0.18f), new Vector3(0.14f, 0.24f, 0.36f));
            m.Box(new Vector3(0f, 0f, -0.40f), new Vector3(0.07f, 0.16f, 0.10f));
            m.Disc(new Vector3(0f, -0.02f, -0.15f), 0.14f, 0.16f).Paint("gray");
            m.Box(new Vector3(0f, -0.02f, Teeth), new Vector3(0.05f, 0.15f, 0.96f)).Paint("gray").Named("bar");
            // OnEquip finds teethTop and teethBottom by these names to animate them.
            m.Box(new Vector3(0f, 0.06f, Teeth), new Vector3(0.055f, 0.025f, 0.86f)).Named("teethTop");
            m.Box(new Vector3(0f, -0.10f, Teeth), new Vector3(0.055f, 0.025f, 0.86f)).Named("teethBottom");
            m.Disc(new Vector3(0f, -0.02f, 0.95f), 0.16f, 0.055f);
            return new WeaponDefinition("arsenal.chainsaw", "CHAINSAW", VanillaWeapon.Sawblade)
            {
                Category = "heavy", Description = "Hold attack to rev and cut. Slows you down.",
                Stats = { { "DAMAGE", "75 / S" }, { "SWING RATE", "HOLD" } },
                Rarity = 3, Ammo = 99,
                Model = m,
                Behaviour = typeof(ChainsawBehaviour),
                Configure = w => { w.movementMultiplier = 0.8f; Hold.Lighter(w); },
            };
        }
    }

    internal sealed class ChainsawBehaviour : WeaponBehaviour
    {
        private AudioSource engine;
        private float fuel = Chainsaw.Fuel;
        private float next;
        private float jitter;
        private bool revving;
        private Transform top, bottom;

        public override void OnEquip()
        {
            fuel = Chainsaw.Fuel;
            // The audio source is created only once and reused on later equips.
            if (engine == null)
            {
                engine = gameObject.AddComponent<AudioSource>();
                engine.clip = Snd.SawLoop;
                engine.loop = true;
                engine.playOnAwake = false;
                engine.spatialBlend = 0f;
            }
            engine.volume = 0.25f; engine.pitch = 0.8f;
            engine.Play();
            top = transform.Find("teethTop");
            bottom = transform.Find("teethBottom");
        }

        public override void OnUnequip()
        {
            if (engine != null) engine.Stop();
            revving = false;
        }

        public override bool OnAttack()
        {
            Sounds.Play(Owner, Snd.SawRev, 0.7f);
            return true;
        }

        public override void OnAttackHeld(float seconds) { revving = true; }
        public override void OnAttackReleased(float heldFor) { revving = false; }

        private void Update()
        {
            if (!IsHeld) return;

            if (engine != null)
            {
                // Pitch and volume approach their targets at 3 units per second, so pitch climbs
                // from 0.8 to 1.5 in about 0.23 s.
                engine.pitch = Mathf.MoveTowards(engine.pitch, revving ? 1.5f : 0.8f, Time.deltaTime * 3f);
                engine.volume = Mathf.MoveTowards(engine.volume, revving ? 0.7f : 0.25f, Time.deltaTime * 3f);
            }

            jitter += Time.deltaTime * (revving ? 60f : 12f);
            // While revving, jitter grows by 60 per second, so wob cycles through −0.015 to 0.015
            // sixty times a second; the top and bottom teeth move in opposite directions.
            float wob = (Mathf.Repeat(jitter, 1f) - 0.5f) * 0.03f;
            if (top != null) { var p = top.localPosition; p.z = Chainsaw.Teeth + wob; top.localPosition = p; }
            if (bottom != null) { var p = bottom.localPosition; p.z = Chainsaw.Teeth - wob; bottom.localPosition = p; }

            if (!revving) return;
            // Fuel drains on every revving frame, not just on damage ticks.
            fuel -= Time.deltaTime;
            if (fuel <= 0f) { revving = false; Drop(); return; }
            if (Time.time < next) return;
            // Gating on next gives at most one damage pass per 0.08 s, however fast the frames
            // come.
            next = Time.time + Chainsaw.Tick;

            var a = transform.position + transform.forward * 0.2f;
            var b = transform.position + transform.forward * 1.0f;
            // Both ends are flattened to x = 0 so the cutting line stays in the play plane.
            a.x = 0f; b.x = 0f;
            bool hit = false;
            foreach (var h in Hits.AlongLine(Owner, a, b, 0.28f, false))
            {
                if (Hits.Damage(Owner, h, Chainsaw.Damage,
                                transform.forward + Vector3.up * 0.4f, 1.2f, true))
                {
                    hit = true;
                    Fx.Flash(h.Point, new Color(1f, 0.85f, 0.6f), 0.4f, 0.08f);
                }
            }
            // A stronger shake signals that something was actually damaged on this tick.
            if (hit) Fx.Shake(Random.insideUnitSphere * 0.15f);
            else Fx.Shake(Random.insideUnitSphere * 0.03f);
        }
    }
}
