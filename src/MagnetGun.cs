using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    /// <summary>MAGNET GUN: hold the trigger to pull everyone in the cone toward you, along with any loose</summary>
    /// <summary>object there. Alt spends some charge to throw everyone in front away. The battery drains</summary>
    /// <summary>while pulling, and the gun is dropped when it runs out.</summary>
    internal static class MagnetGun
    {
        public const float Reach = 9f;          // metres
        public const float Cone = 30f;          // half angle, degrees
        public const float Pull = 16f;          // m/s while holding
        public const float Repel = 17f;         // m/s the blast throws them
        public const float Battery = 4f;

        public static readonly Color Red = new Color(0.9f, 0.15f, 0.12f), Blue = new Color(0.25f, 0.55f, 1f);

        public static WeaponDefinition Define()
        {
            var model = new WeaponModel { Grip = new Vector3(0f, -0.06f, -0.10f), Muzzle = new Vector3(0f, 0.06f, 0.68f) };
            model.Box(new Vector3(0f, -0.112f, -0.115f), new Vector3(0.08f, 0.278f, 0.10f), 12f, hidden: true);   // handle
            model.Box(new Vector3(0f, 0.05f, 0.12f), new Vector3(0.11f, 0.17f, 0.46f), 0f, hidden: true);        // frame
            model.Box(new Vector3(0f, 0.19f, 0.48f), new Vector3(0.08f, 0.08f, 0.30f), 0f, Red, true);           // top pole
            model.Box(new Vector3(0f, -0.070f, 0.476f), new Vector3(0.08f, 0.08f, 0.307f), 0f, Blue, true);      // bottom pole
            model.Box(new Vector3(0f, 0.06f, 0.36f), new Vector3(0.08f, 0.34f, 0.08f), 0f, hidden: true);       // core joining them
            model.Box(new Vector3(0f, 0.19f, 0.64f), new Vector3(0.085f, 0.085f, 0.05f), 0f).Paint("gray");      // red pole's tip
            model.Box(new Vector3(0f, -0.070f, 0.64f), new Vector3(0.085f, 0.085f, 0.05f), 0f).Paint("gray");    // blue pole's tip; the gap between tips is the muzzle

            var def = new WeaponDefinition("arsenal.magnetgun", "MAGNET GUN", VanillaWeapon.GrenadeLauncher)
            {
                Category = "control", Description = "Hold to pull everything closer. Block throws it away.",
                Rarity = 5, Ammo = 99, Model = model, Behaviour = typeof(MagnetGunBehaviour),
            };
            def.Stats.Add("DAMAGE", "NONE, PULLS");
            def.Stats.Add("FIRE RATE", "HOLD");
            return def;
        }
    }

    internal sealed class MagnetGunBehaviour : WeaponBehaviour
    {
        private float battery;
        private bool pulling;
        private AudioSource hum;
        private float arcAt;

        public override void OnEquip()
        {
            battery = MagnetGun.Battery;
            if (hum == null) { hum = gameObject.AddComponent<AudioSource>(); hum.clip = Snd.MagnetLoop; hum.loop = true; hum.playOnAwake = false; hum.spatialBlend = 0f; }
        }

        public override void OnUnequip()
        {
            pulling = false;
            if (hum != null) hum.Stop();
        }

        public override bool OnAttack() => true;                                  // holding the trigger runs the field
        /// <summary>
        /// Pulling runs only while charge is left; an empty battery makes holding do nothing.
        /// </summary>
        public override void OnAttackHeld(float seconds) => pulling = battery > 0f;
        public override void OnAttackReleased(float heldFor) => pulling = false;

        public override void OnAltPressed()
        {
            // Alt needs more than 0.3 charge and costs 0.6, so it can take the battery below zero
            // and end pulling on the next tick.
            if (battery <= 0.3f) return;
            battery -= 0.6f;
            var at = Muzzle;
            foreach (var p in Players.Alive)
            {
                if (p == Owner) continue;
                // Depth is zeroed so distance and angle are measured in the fighting plane only.
                var d = Players.Center(p) - at; d.x = 0f;
                if (d.magnitude > MagnetGun.Reach || Vector3.Angle(Aim, d) > 40f) continue;
                // Throw strength falls from full at the muzzle to half at the edge of reach, with
                // a slight upward lift.
                Moves.Push(p, (d.normalized + Vector3.up * 0.2f).normalized * MagnetGun.Repel * (1f - d.magnitude / MagnetGun.Reach * 0.5f));
            }
            for (int i = 0; i < 3; i++) Blast.Ring(at + Aim * (1f + i * 1.5f), 0.6f + i * 0.5f, MagnetGun.Blue, 0.25f);
            Sounds.Play(Owner, Snd.AirBlast, 0.8f);
            // The shooter is pushed back against the aim.
            Moves.Push(Owner, -Aim * 4f);
        }

        private void FixedUpdate()
        {
            if (!IsHeld) return;
            if (hum != null)
            {
                if (pulling && !hum.isPlaying) hum.Play();                        // the loop runs while pulling
                if (!pulling && hum.isPlaying) hum.Stop();
            }
            if (!pulling) return;
            // The battery drains one unit per second of pulling, so a full four-unit battery lasts
            // four seconds.
            battery -= Time.fixedDeltaTime;
            if (battery <= 0f) { pulling = false; Drop(); return; }               // dropped on empty

            var at = Muzzle;
            bool arc = Time.time >= arcAt;
            // Arcs are redrawn at most every 0.07 seconds, not every physics tick.
            if (arc) arcAt = Time.time + 0.07f;                                   // the zig-zag redraws, it does not strobe
            foreach (var p in Players.Alive)
            {
                if (p == Owner) continue;
                var d = Players.Center(p) - at; d.x = 0f;
                float dist = d.magnitude;
                // Players closer than one metre are left alone, so the field does not fight them
                // at the muzzle.
                if (dist > MagnetGun.Reach || dist < 1f || Vector3.Angle(Aim, d) > MagnetGun.Cone) continue;
                if (!Moves.LineOfSight(at, Players.Center(p))) continue;          // a wall cuts the field
                // Pull falls from 16 m/s at the muzzle to 60 percent, 9.6 m/s, at full reach.
                var drawTo = -d.normalized * MagnetGun.Pull * (1f - dist / MagnetGun.Reach * 0.4f);
                foreach (var rb in Players.Bodies(p))
                    if (!rb.isKinematic && rb.GetComponent<BodyPart>() != null)
                        rb.velocity = Vector3.Lerp(rb.velocity, drawTo, 0.12f);
                if (arc) Arc(at, Players.Center(p));
            }
            // Then every loose object in the cone is pulled in too.
            foreach (var c in Physics.OverlapSphere(at, MagnetGun.Reach, ~0, QueryTriggerInteraction.Ignore))
            {
                var rb = c.attachedRigidbody;
                if (rb == null || rb.isKinematic) continue;
                // Anything belonging to a player is skipped, since players were pulled above.
                if (rb.transform.root.GetComponent<Controller>() != null) continue; // players handled above
                var d = rb.worldCenterOfMass - at;
                if (Vector3.Angle(Aim, d) > MagnetGun.Cone || d.magnitude < 0.8f) continue;
                rb.AddForce(-d.normalized * 40f, ForceMode.Acceleration);
            }
            if (arc) Fx.Flash(at, MagnetGun.Red, 0.5f, 0.1f);
        }

        /// <summary>Six segments between the two points, alternating red and blue, bowed and swaying.</summary>
        private static void Arc(Vector3 a, Vector3 b)
        {
            var prev = a;
            for (int i = 1; i <= 6; i++)
            {
                // Weaker at the ends, the bow peaks mid-arc where sin(t * pi) reaches one.
                var t = i / 6f;
                var p = Vector3.Lerp(a, b, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 0.35f
                    * Mathf.Sin(Time.time * 20f);                                 // the bulge sways, so the arc moves
                Fx.Line("WF Field", prev, p, i % 2 == 0 ? MagnetGun.Red : MagnetGun.Blue, 0.06f, 0.1f, 2.2f);
                prev = p;
            }
        }
    }
}
