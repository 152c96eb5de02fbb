/*
 * Defines the flare gun, a pistol firing a glowing, arcing shot that throws sparks as it flies. A
 * shot that hits a player deals direct damage and sets them burning. One that hits a wall places a
 * Burning patch at the impact point, and one whose Life runs out just dies. The Burning patch
 * flickers with flame lines that shrink in its final second and burns any player near it, the
 * owner included, for a shorter time than a direct hit.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // A signal pistol that sets whatever it hits on fire. The flare burns on the
    // map where it lands and cooks anyone who steps near it.

    internal static class FlareGun
    {
        public const float Speed = 30f;
        public const float Damage = 16f;
        public const float BurnDps = 9f;
        public const float BurnTime = 3f;
        public const float GroundTime = 5f;

        public static readonly Color Flame = new Color(1f, 0.45f, 0.1f);

        public static WeaponDefinition Define()
        {
            Color c = new Color(1f, 0.42f, 0.05f);
            var model = new WeaponModel { Grip = new Vector3(0, -0.06f, -0.05f), Muzzle = new Vector3(0, 0.06f, 0.42f) };
            // a short signal pistol: wide grip, stubby body, chunky barrel
            model.Box(new Vector3(0, -0.131f, -0.055f), new Vector3(0.08f, 0.248f, 0.1f), 14f, c);
            model.Box(new Vector3(0, 0.03f, 0f), new Vector3(0.1f, 0.13f, 0.18f), 0f, c);
            model.Cylinder(new Vector3(0, 0.06f, 0.24f), 0.15f, 0.34f, 0f, c);
            // the flare barrel is fat and open
            model.Box(new Vector3(0, 0.06f, 0.42f), new Vector3(0.1f, 0.17f, 0.04f));
            // trigger and hammer in dark
            model.Box(new Vector3(0, 0.094f, -0.09f), new Vector3(0.05f, 0.098f, 0.06f), -30f);
            return new WeaponDefinition("arsenal.flaregun", "FLARE GUN", VanillaWeapon.Pistol)
            {
                Category = "pistols",
                Description = "Sets players on fire. Flares keep burning where they land.",
                Stats = { { "DAMAGE", "16 + BURN" } },
                Rarity = 7,
                Ammo = 3,
                Cooldown = 0.6f,
                Model = model,
                Behaviour = typeof(FlareGunBehaviour)
            };
        }
    }

    internal sealed class FlareGunBehaviour : WeaponBehaviour
    {
        public override bool OnAttack()
        {
            var m = new WeaponModel().Glow(Vector3.zero, new Vector3(0.18f, 0.18f, 0.18f), FlareGun.Flame, 4f);
            var f = Projectile.Fire<FlareShot>(Owner, Muzzle, Aim * FlareGun.Speed, m, FlareGun.Flame, 0.22f, 0.35f);
            f.Gravity = 0.55f;
            f.Radius = 0.15f;
            f.Damage = FlareGun.Damage;
            f.Push = 3f;
            f.Life = 3f;
            Sounds.Play(Owner, Snd.FlareShot);
            Fx.Flash(Muzzle, FlareGun.Flame, 1f, 0.12f);
            return true;
        }
    }

    internal sealed class FlareShot : Projectile
    {
        /// <summary>
        /// Throttles spark lines to one per 0.05 s, however often Tick runs.
        /// </summary>
        private float sparkAt;

        protected override void Tick(float dt)
        {
            if (Time.time < sparkAt) return;
            sparkAt = Time.time + 0.05f;
            Vector3 p = transform.position;
            Fx.Line("WF Spark", p, p + UnityEngine.Random.insideUnitSphere * 0.4f, new Color(1f, 0.8f, 0.3f), 0.05f, 0.25f, 2.5f);
        }

        protected override void OnHitPlayer(PlayerHit h)
        {
            Hits.Damage(Owner, h, Damage, Velocity, Push);
            // The burn is applied after the direct damage, with the same owner, so the victim
            // takes both.
            Status.Burn(h.Victim, Owner, FlareGun.BurnDps, FlareGun.BurnTime);
            Fx.Flash(h.Point, FlareGun.Flame, 1.2f, 0.2f);
            Sounds.Play(Owner, Snd.Hiss, 0.6f);
            Die();
        }

        protected override void OnHitWall(RaycastHit h)
        {
            // a burning patch of the map where the shot stopped
            var pool = Deployable.Place<Burning>(Owner, h.point + h.normal * 0.05f, null, h.normal.y > 0.5f);
            pool.Life = FlareGun.GroundTime;
            pool.ArmTime = 0f;               // it's already lit
            pool.TriggerRadius = 0.7f;
            // The patch also burns the player who fired it.
            pool.TriggeredByOwner = true;
            pool.MaxPerOwner = 6;
            Sounds.Play(Owner, Snd.Hiss, 0.5f);
            Die();
        }

        protected override void OnExpire() { Die(); }
    }

    // The flame left on the ground: it licks at anyone who steps into it.
    internal sealed class Burning : Deployable
    {
        private float sparkAt;

        protected override void Tick()
        {
            if (Time.time < sparkAt) return;
            sparkAt = Time.time + 0.06f;
            // k is the remaining life clamped to 0..1. It stays 1 until the last second, then
            // falls to 0, shrinking flame height, line width and flash. With Life 5 and Age 4.5, k
            // is 0.5.
            float k = Mathf.Clamp01(Life - Age);   // flickers down at the end
            // Jitter along z spreads the flames across the patch within the y–z play plane.
            Vector3 p = transform.position + new Vector3(0, 0.1f, UnityEngine.Random.Range(-0.3f, 0.3f));
            Fx.Line("WF Fire", p, p + new Vector3(0, UnityEngine.Random.Range(0.3f, 0.8f) * k, UnityEngine.Random.Range(-0.15f, 0.15f)),
                Color.Lerp(FlareGun.Flame, Color.yellow, UnityEngine.Random.value * 0.5f), 0.12f * k + 0.02f, 0.3f, 2.6f);
            // About 30% of ticks also add a flash.
            if (UnityEngine.Random.value < 0.3f) Fx.Flash(transform.position + Vector3.up * 0.15f, FlareGun.Flame, 0.7f * k, 0.2f);
        }

        protected override void OnPlayerNear(Controller c)
        {
            // Each call applies a 1.5 s burn at the same rate as a direct hit, half its BurnTime.
            Status.Burn(c, Owner, FlareGun.BurnDps, 1.5f);
        }
    }
}
