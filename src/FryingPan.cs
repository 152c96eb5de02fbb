/*
 * Builds a frying-pan melee weapon whose attack fires no shot and only opens a 0.4 s deflect
 * window. On first equip, FryingPanBehaviour registers the model's "face" collider with Deflect.
 * It is active while the pan is held and Time.time is still before swingUntil, which OnAttack
 * sets. Deflected shots are aimed by NearestTarget at the closest visible living player other than
 * the owner. Configure strengthens the swing force and, when present, the punch damage, force and
 * sound.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    /// <summary>A frying pan you swing like a bat. It has no shots: it takes hits back.</summary>
    internal static class FryingPan
    {
        /// <summary>How long after a swing a thrown shot is sent back.</summary>
        public const float DeflectWindow = 0.4f;

        /// <summary>The player the shot is thrown towards - the nearest one in sight other than whoever swung.</summary>
        public static Vector3? NearestTarget(Controller owner, Vector3 from)
        {
            // Returns a direction, not a point, and it is not normalised: from (0,1,0) toward a
            // centre at (0.5,4,5) it gives (0,3,4). It returns null when no other living player is
            // in sight.
            Controller best = null;
            float bestDist = float.MaxValue;
            foreach (Controller c in Players.Alive)
            {
                if (c == null || c == owner)
                {
                    continue;
                }
                Vector3 at = Players.Center(c);
                float d = Vector3.Distance(from, at);
                // A closer but hidden player is skipped without blocking a farther visible one,
                // and the line-of-sight test only runs for candidates nearer than the current
                // best.
                if (d < bestDist && Moves.LineOfSight(from, at))
                {
                    bestDist = d;
                    best = c;
                }
            }
            if (best == null)
            {
                return null;
            }
            Vector3 dir = Players.Center(best) - from;
            dir.x = 0f; // shots stay fully two-dimensional - there is no depth
            return dir;
        }

        public static WeaponDefinition Define()
        {
            var model = new WeaponModel { Grip = new Vector3(0f, 0f, -0.08f) };
            model.Box(new Vector3(0f, 0f, -0.02f), new Vector3(0.05f, 0.05f, 0.5f), 0f);     // handle
            model.Box(new Vector3(0f, 0f, 0.28f), new Vector3(0.06f, 0.06f, 0.14f), 0f).Paint("gray"); // ferrule
            // OnEquip finds this part by the name "face"; renaming it leaves the pan with no
            // deflect collider.
            model.Disc(new Vector3(0f, 0f, 0.66f), 0.66f, 0.08f).Named("face");            // the face
            model.Disc(new Vector3(0f, 0f, 0.66f), 0.5f, 0.09f, null, false).Paint("gray"); // rim

            return new WeaponDefinition("arsenal.fryingpan", "FRYING PAN", VanillaWeapon.Madsplode)
            {
                Category = "melee",
                Description = "Swing it at bullets to send them at the nearest enemy.",
                Rarity = 8,
                Ammo = 25,
                Cooldown = 0.45f,
                Model = model,
                Behaviour = typeof(FryingPanBehaviour),
                DrawSounds = new[] { Snd.PanGrab },
                ShootSounds = new[] { Snd.HeavyWhoosh },
                Configure = w =>
                {
                    w.swingForceMultiplier = 6f;
                    // The damage, force and sound changes apply only if the weapon carries a
                    // PunchForce; the swing force is raised regardless.
                    var punch = w.GetComponent<PunchForce>();
                    if (punch != null)
                    {
                        punch.damageMultiplier = 1.5f;
                        punch.forceMultiplier = 1.8f;
                        punch.clips = new[] { Snd.Bonk };
                    }
                }
            };
        }
    }

    /// <summary>Owns the pan's one collider: a swing deflects what it touches.</summary>
    internal sealed class FryingPanBehaviour : WeaponFramework.WeaponBehaviour
    {
        /// <summary>
        /// Starts at -1 so the deflect condition is false until the first swing.
        /// </summary>
        private float swingUntil = -1f;
        private bool wired;

        public override void OnEquip()
        {
            // wired stops a second deflector being added on every re-equip. It stays false if no
            // face collider is found, so a later equip tries again.
            if (wired)
            {
                return;
            }
            Transform face = transform.Find("face");
            Collider col = face != null ? face.GetComponent<Collider>() : null;
            if (col == null)
            {
                return;
            }
            wired = true;
            Deflect.Add(col,
                () => IsHeld && Time.time < swingUntil,
                () => Owner,
                at =>
                {
                    Fx.Flash(at, new Color(1f, 0.9f, 0.5f), 0.9f, 0.12f);
                    Blast.Ring(at, 0.6f, new Color(1f, 0.9f, 0.5f), 0.15f);
                    Sounds.Play(Owner, Snd.Ricochet, 0.9f);
                    Sounds.Play(Owner, Snd.Bonk, 0.5f);
                },
                at => FryingPan.NearestTarget(Owner, at));
        }

        public override bool OnAttack()
        {
            // Each swing restarts the window rather than extending it: a swing at t = 3.0 deflects
            // until t = 3.4.
            swingUntil = Time.time + FryingPan.DeflectWindow;
            return false; // no shot fired
        }

        public override void OnDamageDealt(Controller victim, float damage, bool killed)
        {
            Fx.Flash(Players.Center(victim), Color.white, 0.8f, 0.12f);
            Fx.Shake(Aim * 0.4f);
        }
    }
}
