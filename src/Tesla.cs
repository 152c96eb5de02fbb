/*
 * Builds a chain-lightning weapon and its hit logic. Tesla.Define builds the held model and a
 * definition whose behaviour is TeslaBehaviour. OnAttack picks the nearest visible player inside a
 * cone in front of the muzzle, then keeps hopping to the nearest unhit visible player within
 * ChainRange until Chain players are hit. Each hop is drawn by Lightning, which strikes once
 * through Strike and spawns a Flicker object that redraws the same path twice more before
 * destroying itself. Zap applies damage, and a static per-controller timestamp table stops the
 * same player from being stunned again too soon.
 */
using System.Collections.Generic;
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    internal static class Tesla
    {
        /// <summary>
        /// Range and Cone only gate the first target: it must be within 7.5 units and within 40
        /// degrees of the aim, which makes a cone 80 degrees wide.
        /// </summary>
        public const float Range = 7.5f;
        public const float Cone = 40f;
        public const float ChainRange = 4.5f;
        public const float Damage = 16f;
        public const float Stun = 0.75f;
        public const float StunImmunity = 1f;
        /// <summary>
        /// Chain counts the first target too, so one shot hits at most 3 players.
        /// </summary>
        public const int Chain = 3;
        public static readonly Color Bolt = new Color(0.6f, 0.85f, 1f);

        public static WeaponDefinition Define()
        {
            var model = new WeaponModel { Grip = new Vector3(0f, -0.05f, -0.1f), Muzzle = new Vector3(0f, 0.06f, 0.62f) };
            model.Box(new Vector3(0f, -0.141f, -0.098f), new Vector3(0.07f, 0.219f, 0.09f), 12f);
            model.Box(new Vector3(0f, 0.02f, 0.02f), new Vector3(0.09f, 0.15f, 0.42f));
            model.Cylinder(new Vector3(0f, 0.06f, 0.34f), 0.1f, 0.26f);
            model.Ball(new Vector3(0f, 0.06f, 0.55f), 0.18f);
            model.Glow(new Vector3(0f, 0.06f, 0.55f), new Vector3(0.05f, 0.1f, 0.1f), Bolt, 3f);
            // Three insulating collars along the barrel.
            for (int i = 0; i < 3; i++) model.Box(new Vector3(0f, 0.02f, -0.08f + i * 0.1f), new Vector3(0.1f, 0.18f, 0.035f)).Paint("gray");

            var def = new WeaponDefinition("arsenal.tesla", "TESLA GUN", VanillaWeapon.Gun)
            {
                Category = "control",
                Description = "Lightning chains between players and knocks them down.",
                Rarity = 5,
                Ammo = 10,
                Cooldown = 0.5f,
                Model = model,
                Behaviour = typeof(TeslaBehaviour)
            };
            def.Stats.Add("DAMAGE", $"{Damage}, CHAINS + STUN");
            return def;
        }

        // A forked discharge: bright, narrow and short-lived, then redrawn a few
        // times so it flickers.
        public static void Lightning(Vector3 a, Vector3 b, float width = 0.16f)
        {
            Strike(a, b, width, 1f);
            Flicker.Run(a, b, width);
        }

        // A coloured corona first, then a narrower white core, each with its own
        // jittered fork points.
        internal static void Strike(Vector3 a, Vector3 b, float width, float life)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                // prev restarts at a on each pass, so the corona and the core each get their own
                // random fork points.
                Vector3 prev = a;
                // One segment per 0.55 units, with at least 3. For example, a 4-unit hop gives 4 /
                // 0.55 = 7.27, which rounds up to 8 segments.
                int segments = Mathf.Max(3, Mathf.CeilToInt(Vector3.Distance(a, b) / 0.55f));
                for (int i = 1; i <= segments; i++)
                {
                    Vector3 point = Vector3.Lerp(a, b, i / (float)segments);
                    // The final point is not jittered, so the bolt always ends exactly on b.
                    // Jitter only moves y and z and leaves x unchanged.
                    if (i < segments) point += new Vector3(0f, Random.Range(-0.32f, 0.32f), Random.Range(-0.32f, 0.32f));
                    // life scales the two timing arguments (0.2 for the corona, 0.14 for the
                    // core). Flicker passes 0.6 to shorten its redraws.
                    if (pass == 0) Fx.Line("WF Bolt", prev, point, Bolt, width, 0.2f * life, 3.2f);
                    else Fx.Line("WF BoltCore", prev, point, Color.white, width * 0.4f, 0.14f * life, 3.5f);
                    prev = point;
                }
            }
        }
    }

    // A bolt does not hold still. This redraws it a few times as the charge flickers.
    internal sealed class Flicker : MonoBehaviour
    {
        private Vector3 a, b;
        private float width, next;
        /// <summary>
        /// left counts the redraws still to come, after the strike already drawn by Lightning.
        /// </summary>
        private int left = 2;

        public static void Run(Vector3 a, Vector3 b, float width)
        {
            var go = new GameObject("WF Flicker");
            var f = go.AddComponent<Flicker>();
            f.a = a;
            f.b = b;
            f.width = width;
            // The first redraw comes 0.045 s after the initial strike.
            f.next = Time.time + 0.045f;
        }

        private void Update()
        {
            if (Time.time < next) return;
            next = Time.time + 0.045f;
            // The width factor shrinks as left counts down: left 2 gives 1.0x and left 1 gives
            // 0.8x, so each redraw is thinner.
            Tesla.Strike(a, b, width * (0.6f + 0.2f * left), 0.6f);
            if (--left <= 0) Destroy(gameObject);
        }
    }

    internal sealed class TeslaBehaviour : WeaponBehaviour
    {
        /// <summary>
        /// This table is static, so every Tesla shares it. It maps a controller to the time when it
        /// may be stunned again, and entries are only overwritten.
        /// </summary>
        private static readonly Dictionary<Controller, float> stunFree = new Dictionary<Controller, float>();

        public override bool OnAttack()
        {
            Vector3 from = Muzzle;
            Vector3 dir = Aim;
            var hit = new List<Controller>();

            Controller first = null;
            float best = float.MaxValue;
            foreach (var p in Players.Alive)
            {
                if (p == Owner) continue;
                Vector3 to = Players.Center(p) - from;
                float d = to.magnitude;
                if (d > Tesla.Range || Vector3.Angle(dir, to) > Tesla.Cone) continue;
                if (Blocked(from, Players.Center(p))) continue;
                // Among players that pass the range, cone and sight checks, the closest becomes
                // the first target.
                if (d < best) { best = d; first = p; }
            }

            Sounds.Play(Owner, Snd.Zap, 1f);
            Fx.Flash(from, Tesla.Bolt, 0.9f, 0.15f);

            // Missing still discharges in front of the hand, so the weapon proves it
            // worked.
            if (first == null)
            {
                float reach = Mathf.Min(4f, Moves.Clearance(Owner, dir, 4f, out _, 0.05f, 0f));
                Tesla.Lightning(from, Players.Center(Owner) + dir * Mathf.Max(1.5f, reach), 0.07f);
                return true;
            }

            Vector3 src = from;
            Controller cur = first;
            while (cur != null && hit.Count < Tesla.Chain)
            {
                hit.Add(cur);
                Vector3 at = Players.Center(cur);
                Tesla.Lightning(src, at);
                Fx.Flash(at, Tesla.Bolt, 1.2f, 0.2f);
                // The knockback direction is the direction of this hop, so each push follows the
                // chain outward.
                Zap(cur, at - src);
                src = at;

                Controller next = null;
                // r starts at ChainRange and shrinks to each closer candidate. The result is the
                // nearest unhit, unblocked player strictly within 4.5 units of the current target,
                // or null, which ends the loop.
                float r = Tesla.ChainRange;
                foreach (var p in Players.Alive)
                    if (p != Owner && !hit.Contains(p))
                    {
                        float d = Vector3.Distance(Players.Center(p), at);
                        if (d < r && !Blocked(at, Players.Center(p))) { r = d; next = p; }
                    }
                cur = next;
            }

            Fx.Shake(dir * 0.3f);
            return true;
        }

        private void Zap(Controller c, Vector3 dir)
        {
            var torso = c.GetComponentInChildren<Torso>();
            var part = torso != null ? torso.GetComponent<BodyPart>() : null;
            var target = new PlayerHit { Victim = c, Part = part, Point = Players.Center(c) };

            if (!Hits.Damage(Owner, target, Tesla.Damage, dir, 3f)) return;
            // The stun lands only when the player has no entry or its immunity has expired. For
            // example, a player stunned at t=10 is free at 10 + 0.75 + 1 = 11.75, so a zap at t=11
            // deals damage but does not stun.
            if (!stunFree.TryGetValue(c, out float free) || Time.time >= free)
            {
                Status.Stun(c, Tesla.Stun);
                stunFree[c] = Time.time + Tesla.Stun + Tesla.StunImmunity;
            }
        }

        private static bool Blocked(Vector3 a, Vector3 b) => !Moves.LineOfSight(a, b);
    }
}
