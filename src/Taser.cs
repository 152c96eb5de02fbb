/*
 * Defines a taser that fires two darts, tilted 2.5 degrees each way from the aim, each trailing a
 * rope from the muzzle. A dart lives only long enough to cover Taser.Range. On a player it deals
 * small non-lethal damage, then stuns and adds a Tased component unless one is already there, and
 * pins its wire to the hit point for a moment. Tased crackles and jolts the victim's body until
 * its time runs out or the victim dies, then removes itself. A wall hit or expiry drops the wire
 * quickly.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    /// <summary>
    /// Fires two wires a few degrees off. On a body they stun it; on a wall they quietly go out.
    /// </summary>
    internal static class Taser
    {
        public static readonly Color Yellow = new Color(1f, 0.85f, 0.1f);
        public const float Range = 7f;
        public const float Speed = 55f;      // 7 units out in about 0.13 s
        public const float Stun = 1.6f;
        public const float Damage = 6f;

        public static WeaponDefinition Define()
        {
            WeaponModel m = new WeaponModel { Grip = new Vector3(0f, -0.05f, -0.06f), Muzzle = new Vector3(0f, 0.04f, 0.34f) };
            m.Box(new Vector3(0f, -0.131f, -0.068f), new Vector3(0.08f, 0.218f, 0.1f), 14f);
            m.Box(new Vector3(0f, 0.03f, 0.08f), new Vector3(0.1f, 0.16f, 0.36f));
            m.Box(new Vector3(0f, 0.03f, 0.28f), new Vector3(0.1f, 0.18f, 0.08f), 0f, Yellow);   // tip
            m.Glow(new Vector3(0f, 0.11f, -0.04f), new Vector3(0.1f, 0.025f, 0.1f), new Color(0.5f, 0.85f, 1f), 1.8f);

            WeaponDefinition def = new WeaponDefinition("arsenal.taser", "TASER", VanillaWeapon.Gun)
            {
                Category = "control",
                Description = "Stuns at short range.",
            };
            def.Stats.Add("DAMAGE", "6 + STUN");
            def.Rarity = 6;
            def.Ammo = 3;
            def.Cooldown = 0.8f;
            def.Model = m;
            def.Behaviour = typeof(TaserBehaviour);
            return def;
        }
    }

    internal sealed class TaserBehaviour : WeaponBehaviour
    {
        public override bool OnAttack()
        {
            Vector3 aim = Aim;
            WeaponModel bolt = new WeaponModel().Box(Vector3.zero, new Vector3(0.03f, 0.03f, 0.12f), 0f, Taser.Yellow, false);

            // side takes the values -1 and 1, giving exactly two darts.
            for (int side = -1; side <= 1; side += 2)
            {
                // Rotating about the x axis tilts each dart within the y-z plane.
                Vector3 d = Quaternion.AngleAxis(side * 2.5f, Vector3.right) * aim;
                TaserDart dart = Projectile.Fire<TaserDart>(Owner, Muzzle, d * Taser.Speed, bolt, null, 0.12f, 0.15f);
                // Life is Range / Speed, 7 / 55 ≈ 0.127 s, so a dart expires about 7 units out.
                dart.Life = Taser.Range / Taser.Speed;
                dart.Radius = 0.12f;
                dart.Damage = Taser.Damage;
                dart.Push = 1f;
                // The rope ties the muzzle to the moving dart; the dart destroys the rope's object
                // on a hit or a fizzle.
                dart.Wire = Rope.Between(MuzzleTransform, dart.transform, Vector3.zero, new Color(0.25f, 0.25f, 0.25f), 0.018f);
            }

            Sounds.Play(Owner, Snd.Pop, 0.8f);
            return true;
        }
    }

    internal sealed class TaserDart : Projectile
    {
        public Rope Wire;

        protected override void OnHitPlayer(PlayerHit h)
        {
            Controller v = h.Victim;
            // Checked before the damage: a victim already Tased, for example by the second dart,
            // takes damage but gets no second stun or timer.
            bool already = v.GetComponent<Tased>() != null;

            Hits.Damage(Owner, h, Damage, Velocity, Push, lethal: false);
            if (!already)
            {
                Status.Stun(v, Taser.Stun);
                Tased t = v.gameObject.AddComponent<Tased>();
                t.Until = Time.time + Taser.Stun;
                t.From = Owner;
                Sounds.Play(Owner, Snd.Crackle, 1f);
            }

            if (Wire != null) Wire.SetEnd(h.Point);
            // After a hit the wire lingers for 0.96 s, longer than the 0.15 s after a miss.
            if (Wire != null) Object.Destroy(Wire.gameObject, 0.16f * 6f);
            Die();
        }

        protected override void OnHitWall(RaycastHit h) { Fizzle(); }
        protected override void OnExpire() { Fizzle(); }

        private void Fizzle()
        {
            if (Wire != null) Object.Destroy(Wire.gameObject, 0.15f);
            Die();
        }
    }

    /// <summary>
    /// Keeps the crackling up until it expires.
    /// </summary>
    internal sealed class Tased : MonoBehaviour
    {
        /// <summary>
        /// Time.time at which the component removes itself.
        /// </summary>
        public float Until;
        public Controller From;

        private float next;

        private void Update()
        {
            Controller c = GetComponent<Controller>();
            // Ends on timeout or when the victim dies.
            if (Time.time >= Until || Players.IsDead(c)) { Object.Destroy(this); return; }
            if (Time.time < next) return;
            // Effects repeat every 0.07 s.
            next = Time.time + 0.07f;

            // A random spark spot near the body centre, kept in the y-z plane.
            Vector3 at = Players.Center(c) + new Vector3(0f, Random.Range(-0.6f, 0.6f), Random.Range(-0.4f, 0.4f));
            Tesla.Strike(at, at + new Vector3(0f, Random.Range(-0.4f, 0.4f), Random.Range(-0.4f, 0.4f)), 0.07f, 0.5f);

            // Each non-kinematic body rigidbody has a 30% chance per tick of a random kick of up
            // to 3 units of velocity, which makes the body twitch.
            foreach (Rigidbody r in Players.Bodies(c))
                if (!r.isKinematic && Random.value < 0.3f)
                    r.AddForce(Random.insideUnitSphere * 3f, ForceMode.VelocityChange);
        }
    }
}
