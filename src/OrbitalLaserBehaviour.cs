/*
 * Implements an orbital strike. The attack picks a target point, draws a marker line to it, and
 * hands the point to a Strike object that runs on its own. Strike charges for 1.2 seconds with a
 * blinking, shrinking ring, then for 0.55 seconds draws a beam from 40 units up. Every 0.1 seconds
 * during the beam it breaks walls and damages and burns players in the column, and it destroys
 * itself afterward. Init has to follow AddComponent at once, since Update times everything from
 * the start time Init sets.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    internal sealed class OrbitalLaserBehaviour : WeaponBehaviour
    {
        public override bool OnAttack()
        {
            // Read once into locals that all three searches below use.
            var muzzle = Muzzle;
            var aim = Aim;
            var point = Vector3.zero;
            bool found = false;

            // Lock onto the enemy closest to the aim cone.
            float best = 12f;
            foreach (var other in Players.Alive)
            {
                if (other == Owner) continue;
                var to = Players.Center(other) - muzzle;
                float angle = Vector3.Angle(aim, to);
                if (angle < best && to.magnitude < 40f)
                {
                    best = angle;
                    point = Players.Center(other);
                    found = true;
                }
            }

            // RaycastAll returns hits in no set order, so this wall fallback keeps the smallest
            // distance among wall hits within 18 units.
            if (!found)
            {
                const float Range = 18f;
                float nearest = Range;
                foreach (var hit in Physics.RaycastAll(muzzle, aim, Range, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (!Moves.IsWall(hit.collider)) continue;
                    if (hit.distance >= nearest) continue;
                    nearest = hit.distance;
                    point = hit.point;
                    found = true;
                }
            }
            if (!found)
            {
                // Last fallback: 10 units along the aim, dropped onto ground within 30 units below
                // if there is any, otherwise left in midair.
                point = muzzle + aim * 10f;
                if (Deployable.Ground(point, 30f, out var floor)) point = floor.point;
            }

            // Mark the target, then let the strike do the damage a beat later.
            Fx.Line("WF Target", muzzle, point, OrbitalLaser.Beam, 0.04f, 0.4f, 2f);

            var strike = new GameObject("WF Orbital Strike").AddComponent<Strike>();
            strike.gameObject.AddComponent<RemoveOnLevelChange>();
            // x is zeroed, so the strike is placed on the x = 0 plane even when the chosen point
            // is not.
            strike.Init(Owner, new Vector3(0f, point.y, point.z));

            Sounds.Play(Owner, Snd.Beep, 0.8f);
            return true;
        }
    }

    // The beam arrives through the clouds and holds briefly: a ring contracting at the target
    // while it charges, then shaking, a flash and damage.
    internal sealed class Strike : MonoBehaviour
    {
        private Controller owner;
        private Vector3 at;
        /// <summary>
        /// Set by Init; every timing in Update counts from it.
        /// </summary>
        private float born;
        /// <summary>
        /// Starts at 0, so the first damage tick comes in the first frame of the beam.
        /// </summary>
        private float nextTick;
        private bool fired;

        public void Init(Controller by, Vector3 point)
        {
            owner = by;
            at = point;
            born = Time.time;
        }

        private void Update()
        {
            float age = Time.time - born;

            // The ring shows during the first half of each 0.125-second cycle (Repeat(age × 8, 1)
            // < 0.5), and its radius goes from 2 toward 0.8 over the charge: at age 0.6 it is 1.4.
            if (!fired)
            {
                // Charging: a pulsing ring shrinks onto the target.
                if (Mathf.Repeat(age * 8f, 1f) < 0.5f)
                    Blast.Ring(at, Mathf.Lerp(2f, 0.8f, age / 1.2f), OrbitalLaser.Beam, 0.12f);
                // The frame that reaches 1.2 seconds falls through and fires in that same frame.
                if (age < 1.2f) return;

                // fired makes the sound, shake, bloom and sparks play only on the first firing
                // frame.
                fired = true;
                Sounds.Play(owner, Snd.RailFire, 1f);
                Fx.Shake(Vector3.down * 1.5f);
                RareFx.Bloom(at, OrbitalLaser.Beam, 3.5f, 0.4f);
                RareFx.Sparks(at, OrbitalLaser.Beam, 10, 2.4f, 0.35f, Vector3.up * 0.6f);
            }

            float active = age - 1.2f;
            // The beam phase lasts 0.55 seconds, so the whole object lives about 1.75 seconds.
            if (active > 0.55f)
            {
                Destroy(gameObject);
                return;
            }

            var top = at + Vector3.up * 40f;
            // fade runs from 1 to 0 over the beam, shrinking the outer width from 1.6 to 0.96 and
            // the core from 0.66 to 0.10.
            float fade = 1f - active / 0.55f;
            Fx.Line("WF Orbital", top, at, OrbitalLaser.Beam, 1.6f * (0.6f + 0.4f * fade), 0.06f, 1.3f);
            Fx.Line("WF OrbitalCore", top, at, new Color(1f, 0.85f, 0.8f), 0.56f * fade + 0.10f, 0.06f, 1.8f);

            if (Time.time < nextTick) return;
            // Ticks are 0.1 seconds apart, so the 0.55-second beam gets about six ticks of 21
            // damage each.
            nextTick = Time.time + 0.10f;
            Fx.Flash(at, OrbitalLaser.Beam, 2f, 0.15f);
            RareFx.Sparks(at, OrbitalLaser.Beam, 2, 1.4f, 0.20f, Vector3.up * 0.8f);

            // Walls break along the column, then everyone in it feels it.
            Hits.BreakAlong(at + Vector3.up * 12f, at - Vector3.up * 0.5f, 0.8f, 21f, owner);
            foreach (var hit in Hits.AlongLine(owner, at + Vector3.up * 12f, at - Vector3.up * 0.5f, 0.8f, true))
            {
                Hits.Damage(owner, hit, 21f, Vector3.up, 2f);
                Status.Burn(hit.Victim, owner, 8f, 1.5f);
            }
        }
    }
}
