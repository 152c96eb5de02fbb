/*
 * Builds the air cannon's model and its shotgun-based definition, and gives it a behaviour that
 * deals no damage on fire. Each shot makes three passes from the muzzle along the aim. The first
 * pushes and extinguishes living opponents inside a flattened cone with line of sight. The second
 * shoves loose non-player rigidbodies, and the third hands crossing projectiles from other owners
 * to the shooter along the aim. It then spawns rings, wind streaks and sound, and finally recoils
 * the shooter.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // Shotgun with zero damage: every shot is a forward cone blast that knocks
    // back any player in front of the muzzle (Moves.Push), extinguishes them,
    // and redirects nearby projectiles.
    internal static class AirCannon
    {
        /// <summary>
        /// Range is measured after x is flattened for players but in full 3D for projectiles; it
        /// also places the prop sphere and sets the falloff.
        /// </summary>
        public const float Range = 8f;
        /// <summary>
        /// Vector3.Angle returns 0 to 180 degrees, so Cone works as a half-angle and the whole
        /// blast spans 64 degrees.
        /// </summary>
        public const float Cone = 32f;
        /// <summary>
        /// Force is the push at point-blank range; falloff reduces it to 40% at the edge of Range.
        /// </summary>
        public const float Force = 21f;

        public static WeaponDefinition Define()
        {
            WeaponModel m = new WeaponModel();
            m.Grip = new Vector3(0f, -0.06f, -0.12f);
            m.Muzzle = new Vector3(0f, 0.06f, 0.78f);

            // Receiver + pistol grip.
            m.Box(new Vector3(0f, -0.15f, -0.14f), new Vector3(0.07f, 0.2f, 0.09f), 14f, null, true);
            // Blast cylinder: wide drum at the back.
            m.Cylinder(new Vector3(0f, 0f, -0.2f), 0.17f, 0.42f, 0f, null, true).Paint("gray");
            // Stepped power module forward of the drum, widening toward the muzzle.
            m.Box(new Vector3(0f, 0.06f, 0.16f), new Vector3(0.09f, 0.13f, 0.46f), 0f, null, true);
            m.Box(new Vector3(0f, 0.06f, 0.484f), new Vector3(0.09f, 0.2f, 0.207f), 0f, null, true);
            m.Box(new Vector3(0f, 0.06f, 0.655f), new Vector3(0.09f, 0.3f, 0.16f), 0f, null, true);
            m.Box(new Vector3(0f, 0.06f, 0.757f), new Vector3(0.09f, 0.38f, 0.067f), 0f, null, true);
            // Pale blue strip across the top.
            m.Glow(new Vector3(0f, 0.13f, 0.12f), new Vector3(0.1f, 0.03f, 0.16f),
                new Color(0.6f, 0.9f, 1f), 1.6f, 0f, false);

            WeaponDefinition d = new WeaponDefinition("arsenal.aircannon", "AIR CANNON", VanillaWeapon.Shotgun);
            d.Category = "shotguns";
            d.Description = "No damage. Blasts everyone in front of you away.";
            d.Stats.Add("DAMAGE", "NONE, BIG PUSH");
            d.Rarity = 8;
            d.Ammo = 6;
            d.Cooldown = 0.55f;
            d.Model = m;
            d.Behaviour = typeof(AirCannonBehaviour);
            return d;
        }
    }

    internal sealed class AirCannonBehaviour : WeaponBehaviour
    {
        public override bool OnAttack()
        {
            Vector3 aim = Aim;
            Vector3 from = Muzzle;
            // Players are tested by distance, then angle, then line of sight, so the line-of-sight
            // check runs only for those already inside the cone.
            foreach (Controller v in Players.Alive)
            {
                if (v == Owner) continue;
                Vector3 to = Players.Center(v) - from;
                to.x = 0f; // lane rule: gameplay stays on the plane
                float dist = to.magnitude;
                if (dist > AirCannon.Range) continue;
                if (Vector3.Angle(aim, to) > AirCannon.Cone) continue;
                if (!Moves.LineOfSight(from, Players.Center(v))) continue;

                // Linear falloff from 1 at the muzzle to 0.4 at Range. At 4 m it is 1 - 0.5 * 0.6
                // = 0.7, which gives a push of 21 * 0.7 = 14.7.
                float falloff = 1f - (dist / AirCannon.Range) * 0.6f;
                // The push mostly follows the aim, bends a quarter toward the victim and always
                // adds upward lift; normalizing keeps Force as the only magnitude.
                Vector3 dir = (aim * 0.75f + to.normalized * 0.25f + Vector3.up * 0.25f).normalized;
                Moves.Push(v, dir * AirCannon.Force * falloff);
                Status.Extinguish(v);
            }

            // Loose props in the cone get a focused shove too.
            foreach (Collider c in Physics.OverlapSphere(from + aim * AirCannon.Range * 0.5f, 4.4f, -1, QueryTriggerInteraction.Ignore))
            {
                // The sphere is centred 4 m ahead with a 4.4 m radius, so it reaches from 0.4 m
                // behind the muzzle to 8.4 m ahead; the angle test then trims it to the cone.
                Rigidbody rb = c.attachedRigidbody;
                // Kinematic bodies cannot take force, and rigidbodies with a BodyPart are skipped
                // here because living players were already pushed in the first loop.
                if (rb == null || rb.isKinematic || rb.GetComponent<BodyPart>() != null) continue;
                Vector3 to = rb.position - from;
                if (Vector3.Angle(aim, to) > AirCannon.Cone) continue;
                // VelocityChange ignores mass, so every prop in the cone gains the same 25 m/s
                // along the aim.
                rb.AddForce(aim * 25f, ForceMode.VelocityChange);
            }

            // Deflect enemy projectiles crossing the cone.
            foreach (Projectile p in UnityEngine.Object.FindObjectsOfType<Projectile>())
            {
                // The shooter's own projectiles and dead or stuck ones are left alone.
                if (p.Dead || p.Stuck || p.Owner == Owner) continue;
                Vector3 to = p.transform.position - from;
                // Both checks are strict here, whereas the player loop uses inclusive bounds; a
                // projectile exactly at Range or at the cone edge is not redirected.
                if (to.magnitude < AirCannon.Range && Vector3.Angle(aim, to) < AirCannon.Cone)
                    p.Redirect(Owner, aim);
            }

            // Three spreading shock rings + a few streaks of drifting wind.
            for (int k = 0; k < 3; k++)
                Blast.Ring(from + aim * (1.2f + k * 1.6f), 0.5f + k * 0.45f,
                    new Color(0.8f, 0.95f, 1f, 0.8f - k * 0.2f), 0.22f + k * 0.06f);
            for (int k = 0; k < 6; k++)
            {
                // Each streak tilts about the x axis by up to 0.8 * 32 = 25.6 degrees, so it stays
                // inside the blast cone on the play plane.
                Vector3 dir = Quaternion.AngleAxis(Random.Range(-AirCannon.Cone, AirCannon.Cone) * 0.8f, Vector3.right) * aim;
                float start = Random.Range(0.4f, 1.6f);
                Fx.Line("WF Wind", from + dir * start, from + dir * (start + Random.Range(2.5f, 4.5f)),
                    new Color(0.85f, 0.95f, 1f, 0.6f), 0.05f, 0.25f, 1.6f, true);
            }
            Sounds.Play(Owner, Snd.AirBlast, 1f);

            // Recoil pushes the shooter opposite the aim after the victims are pushed.
            Moves.Push(Owner, -aim * 5f); // recoil
            Fx.Shake(aim * 0.5f);
            return true;
        }
    }
}
