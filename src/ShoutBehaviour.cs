/*
 * Charges a shout while the attack is held, raising a stage from 0 to 3 as Charge crosses thirds
 * and playing a cue each time a new stage is reached. On attack it throws a cone-shaped blast
 * whose strength and range come from that stage. The blast pushes and stuns players in the cone
 * who are in line of sight, shoves loose rigidbodies that are not body parts, and turns other
 * players' projectiles along the aim. All vectors are flattened to x = 0, so the cone lies in the
 * y-z plane. stageShown is shared between the held and attack paths so cues are not repeated, and
 * ShoutWave then animates the front.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    /// <summary>
    /// Charge it: the whisper, two notes, then the cannon. On release: a wind that blows players
    /// back and takes projectiles with it.
    /// </summary>
    internal sealed class ShoutBehaviour : WeaponBehaviour
    {
        /// <summary>
        /// True when there is no Fighting or its counter has reached Weapon.cd; until then the
        /// held-charge cues and sparks are suppressed.
        /// </summary>
        private bool Ready => Fighting == null || Fighting.counter >= Weapon.cd;

        /// <summary>
        /// Maps charge to a stage by thirds: 0.2 gives 0, 0.5 gives 1, 0.7 gives 2, and 0.999 or
        /// more gives 3, so a charge a hair short of 1 still counts as full.
        /// </summary>
        private static int StageOf(float charge) => charge >= 0.999f ? 3 : charge >= 0.66f ? 2 : charge >= 0.33f ? 1 : 0;

        /// <summary>
        /// Highest stage whose cue has already played during this charge; a cue plays only when the
        /// stage climbs past it. It is reset on equip, release and firing.
        /// </summary>
        private int stageShown;
        /// <summary>
        /// Time.time at which the next gathering spark may be drawn.
        /// </summary>
        private float sparkAt;

        public override void OnEquip() { stageShown = 0; }

        public override void OnAttackHeld(float seconds)
        {
            // Nothing shows until some charge has built up and the weapon is Ready.
            if (Charge <= 0f || !Ready) return;
            int stage = StageOf(Charge);
            Vector3 muzzle = Muzzle;

            if (stage > stageShown)
            {
                stageShown = stage;
                // Stage 1 plays the "shout_1" sound at full volume; later stages replay ChargeDing
                // louder, at 0.75 for stage 2 and 0.95 for stage 3. The flash and the shake also
                // grow with the stage.
                if (stage == 1) Sounds.Play(Owner, Private.Sound("shout_1", Snd.ChargeDing), 1f);
                else Sounds.Play(Owner, Snd.ChargeDing, 0.35f + 0.2f * stage);
                Fx.Flash(muzzle, Shout.Air, 0.5f + 0.35f * stage, 0.18f);
                Fx.Shake(Vector3.up * 0.12f * stage);
            }

            // Inward sparks, denser as it fills.
            if (Time.time >= sparkAt)
            {
                // The interval shrinks from 0.09 s at no charge to 0.035 s at full, so at half
                // charge a spark appears about every 0.0625 s.
                sparkAt = Time.time + Mathf.Lerp(0.09f, 0.035f, Charge);
                // A random angle about the x axis keeps the spark in the y-z plane; it starts 0.7
                // to 1.3 units out and is drawn toward the muzzle.
                Vector3 d = Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.right) * Vector3.forward;
                Vector3 p = muzzle + d * Random.Range(0.7f, 1.3f);
                Fx.Line("Arsenal Shout Gather", p, muzzle,
                    new Color(0.8f, 0.92f, 1f, 0.35f + 0.4f * Charge),
                    0.03f + 0.03f * Charge, 0.16f, 1.6f);
            }
        }

        /// <summary>
        /// Resetting here makes the next charge replay its cues from stage 1.
        /// </summary>
        public override void OnAttackReleased(float heldFor) { stageShown = 0; }

        public override bool OnAttack()
        {
            // Firing with less than a third of charge still counts as stage 1, so a quick tap
            // still shouts.
            int stage = Mathf.Max(1, StageOf(Charge));
            float power = Shout.Strength(stage);
            float range = Shout.Range(stage);

            Vector3 dir = Aim;
            // Aim is flattened onto the y-z plane and renormalized, and every distance and angle
            // below also drops x.
            dir.x = 0f;
            dir.Normalize();
            Vector3 from = Muzzle;

            // If no charge cue played, as after a quick tap, the stage-1 sound plays now; stage 2
            // adds the second sound and stage 3 adds the cannon on top of the blast.
            if (stageShown < 1) Sounds.Play(Owner, Private.Sound("shout_1", Snd.ChargeDing), 1f);
            if (stage >= 2) Sounds.Play(Owner, Private.Sound("shout_2", Snd.Whine), 1f);
            Sounds.Play(Owner, Snd.AirBlast, 0.6f + 0.4f * power);
            if (stage >= 3) Sounds.Play(Owner, Snd.Cannon, 0.55f);
            stageShown = 0;

            // Number of players thrown, used only in the bench log.
            int pushed = 0;

            // Players in the cone.
            foreach (Controller v in Players.Alive)
            {
                if (v == Owner) continue;
                Vector3 toIt = Players.Center(v) - from;
                toIt.x = 0f;
                float d = toIt.magnitude;
                if (d > range) continue;
                // Anyone within 0.6 units is hit whatever the angle, so a player right at the
                // muzzle cannot slip past the cone test.
                if (d > 0.6f && Vector3.Angle(dir, toIt) > Shout.Cone) continue;
                if (!Moves.LineOfSight(from, Players.Center(v))) continue;

                // Falloff runs from 1 at the muzzle to 0.65 at full range: at half range it is 1 -
                // 0.5 × 0.35 = 0.825.
                float falls = 1f - d / range * 0.35f;
                // The push is mostly along the shout, partly along the line to the victim, with an
                // upward lift, and the sum is normalized before scaling.
                Vector3 away = (dir * 0.8f + toIt.normalized * 0.2f + Vector3.up * 0.35f).normalized;
                Moves.Push(v, away * Shout.Force * power * falls);
                // Stun grows with power: 0.35 s plus 0.75 s per unit of power.
                Status.Stun(v, 0.35f + 0.75f * power);
                Status.Extinguish(v);
                Fx.Flash(Players.Center(v), Shout.Air, 1.1f, 0.2f);
                pushed++;
            }

            // Loose objects, but not body parts.
            foreach (Collider c in Physics.OverlapSphere(from + dir * (range * 0.5f), range * 0.55f, -1, QueryTriggerInteraction.Ignore))
            {
                // The sphere is centred halfway out with a radius of 0.55 × range, so it spans the
                // cone's length; each hit is then re-checked against range and a narrower
                // 40-degree cone.
                Rigidbody rb = c.attachedRigidbody;
                if (rb == null || rb.isKinematic) continue;
                // Rigidbodies carrying a BodyPart are skipped, so players are moved only by the
                // loop above.
                if (rb.GetComponent<BodyPart>() != null) continue;
                Vector3 toIt = rb.position - from;
                toIt.x = 0f;
                if (toIt.magnitude > range) continue;
                if (Vector3.Angle(dir, toIt) > 40f) continue;
                // VelocityChange ignores mass, so every object gets the same kick along the aim
                // with a slight lift, scaled by 18 + 30 × power.
                rb.AddForce((dir + Vector3.up * 0.25f) * (18f + 30f * power), ForceMode.VelocityChange);
            }

            // Projectiles in the cone are turned along it.
            foreach (Projectile p in Object.FindObjectsOfType<Projectile>())
            {
                // Dead and stuck projectiles and the shouter's own are left alone; any other
                // inside range and cone is handed to the shouter and sent along dir.
                if (p.Dead || p.Stuck || p.Owner == Owner) continue;
                Vector3 toIt = p.transform.position - from;
                toIt.x = 0f;
                if (toIt.magnitude >= range || Vector3.Angle(dir, toIt) >= Shout.Cone) continue;
                p.Redirect(Owner, dir);
            }

            // Spawns the animated front; the rings and streaks below are one-off effects drawn at
            // once.
            ShoutWave.Spawn(from, dir, range, power);

            // Three rings along the cone.
            for (int i = 0; i < 3; i++)
                Blast.Ring(from + dir * (0.9f + i * range * 0.28f), 0.4f + i * 0.5f * power,
                    new Color(0.85f, 0.95f, 1f, 0.7f - i * 0.18f), 0.2f + i * 0.07f);

            // Streaks of wind inside the cone.
            for (int i = 0; i < 6 + stage * 4; i++)
            {
                // There are 10, 14 or 18 streaks for stages 1 to 3. Each angle is 90% of a random
                // angle inside the cone, keeping streaks inside its edge.
                Vector3 d = Quaternion.AngleAxis(Random.Range(-Shout.Cone, Shout.Cone) * 0.9f, Vector3.right) * dir;
                // A streak starts between 0.3 units and 40% of range out, and its end is clamped
                // to range.
                float near = Random.Range(0.3f, range * 0.4f);
                Fx.Line("Arsenal Shout Wind",
                    from + d * near, from + d * Mathf.Min(range, near + Random.Range(2f, range * 0.6f)),
                    new Color(0.85f, 0.95f, 1f, 0.55f), 0.04f + 0.03f * power, 0.3f, 1.5f);
            }

            Fx.Flash(from, Color.white, 1f + power, 0.2f);
            Fx.Shake(dir * (0.5f + 1.3f * power));
            // Recoil: the shouter's torso is pushed against the aim, scaled by power.
            Moves.PushTorso(Owner, -dir * 4f * power);

            // Logs the stage and count only when PortalBullets.Bench is set.
            if (PortalBullets.Bench) Plugin.Log.LogInfo("Shout: stage " + stage + ", " + pushed + " thrown.");
            return true;
        }
    }

    /// <summary>
    /// The expanding cone, drawn in its own Update.
    /// </summary>
    internal sealed class ShoutWave : MonoBehaviour
    {
        /// <summary>
        /// Origin, direction, reach and power are set by Spawn and read each Update.
        /// </summary>
        private Vector3 from;
        private Vector3 dir;
        private float range;
        private float strength;
        /// <summary>
        /// Seconds since the wave was spawned.
        /// </summary>
        private float age;
        /// <summary>
        /// Age at which the next pair of arcs may be drawn, limiting them to one pair per 0.045 s.
        /// </summary>
        private float nextArc;

        /// <summary>
        /// Arcs are drawn for 0.3 s; the object itself is destroyed at 0.4 s.
        /// </summary>
        private const float Duration = 0.3f;

        /// <summary>
        /// Creates a bare object that is removed on level change and destroyed after 0.4 s, so no
        /// caller has to clean it up.
        /// </summary>
        public static void Spawn(Vector3 from, Vector3 dir, float range, float strength)
        {
            GameObject go = new GameObject("Arsenal Shout Wave");
            go.AddComponent<RemoveOnLevelChange>();
            ShoutWave w = go.AddComponent<ShoutWave>();
            w.from = from;
            w.dir = dir;
            w.range = range;
            w.strength = strength;
            Destroy(go, 0.4f);
        }

        /// <summary>
        /// Ripple rings already drawn, from 0 to 3.
        /// </summary>
        private int ripples;

        private void Update()
        {
            age += Time.deltaTime;

            // Rings of the front expanding outward, each fainter and later than the last.
            while (ripples < 3 && age >= ripples * 0.08f)
            {
                // Ripple i is released at age 0.08 × i and placed at 25%, 50% and 75% of range,
                // with a ring radius of 0.42 × reach; the while loop catches up if a long frame
                // passed several release times.
                float reach = range * (0.25f + 0.25f * ripples);
                Blast.Ring(from + dir * reach, reach * 0.42f,
                    new Color(0.7f, 0.88f, 1f, 0.9f - 0.2f * ripples), 0.22f + 0.04f * ripples);
                ripples++;
            }

            // After Duration no arcs are drawn, and before then they are throttled by nextArc.
            if (age > Duration || age < nextArc) return;
            nextArc = age + 0.045f;

            // The cone's edge, travelling outward as it cools.
            float r = Mathf.Lerp(0.8f, range, age / Duration);
            float fade = 0.75f * (1f - age / Duration) + 0.2f;
            Arc(r, new Color(0.85f, 0.95f, 1f, fade), 0.07f + 0.1f * strength, 2.6f);
            // A second, fainter and thinner arc trails at 86% of the radius.
            Arc(r * 0.86f, new Color(0.6f, 0.82f, 1f, fade * 0.6f), 0.05f + 0.06f * strength, 1.8f);
        }

        /// <summary>
        /// Draws the arc as 7 straight segments sweeping from -Cone to +Cone about the x axis, each
        /// starting where the last one ended.
        /// </summary>
        private void Arc(float r, Color c, float width, float glow)
        {
            const int parts = 7;
            Vector3 prev = from + Quaternion.AngleAxis(-Shout.Cone, Vector3.right) * dir * r;
            for (int i = 1; i <= parts; i++)
            {
                float a = Mathf.Lerp(-Shout.Cone, Shout.Cone, i / (float)parts);
                Vector3 next = from + Quaternion.AngleAxis(a, Vector3.right) * dir * r;
                Fx.Line("Arsenal Shout Arc", prev, next, c, width, 0.12f, glow, sparks: false);
                prev = next;
            }
        }
    }
}
