/*
 * Defines the mortar and its lobbed shot. OnAttack turns the aim's elevation into a launch angle
 * and speed, fires a shell Bomb along that arc in the y-z plane, and pushes the owner back. The
 * shell does no hit damage. It calls Fuse on its first contact or after six seconds, and the blast
 * in OnFuse does the harm.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // Always a lob, never a straight shot. The flatter the aim, the lower and faster the
    // arc; a high aim gives a steep, short one. The shell goes off on contact.
    internal static class Mortar
    {
        public static WeaponDefinition Define()
        {
            var model = new WeaponModel
            {
                Grip = new Vector3(0f, -0.06f, -0.10f),
                Muzzle = new Vector3(0f, 0.10f, 0.7f),
            };
            model.Box(new Vector3(0f, -0.138f, -0.115f), new Vector3(0.07f, 0.244f, 0.09f), 12f);
            model.Box(new Vector3(0f, -0.020f, -0.144f), new Vector3(0.12f, 0.12f, 0.212f));
            model.Cylinder(new Vector3(0f, 0.06f, 0.30f), 0.18f, 0.85f, -8f);
            model.Box(new Vector3(0f, 0.120f, 0.72f), new Vector3(0.12f, 0.20f, 0.05f), -8f).Paint("gray");
            model.Box(new Vector3(0f, -0.108f, 0.305f), new Vector3(0.05f, 0.246f, 0.05f), 25f);

            var d = new WeaponDefinition("arsenal.mortar", "MORTAR", VanillaWeapon.Bazooka)
            {
                Category = "explosives",
                Description = "Lobs shells over cover. Aim higher to reach further.",
            };
            d.Stats.Add("DAMAGE", "UP TO 60");
            d.Rarity = 4;
            d.Ammo = 3;
            d.Cooldown = 1f;
            d.Model = model;
            d.Behaviour = typeof(MortarBehaviour);
            return d;
        }
    }

    internal sealed class MortarBehaviour : WeaponBehaviour
    {
        public override bool OnAttack()
        {
            var aim = Aim;
            float side = aim.z >= 0f ? 1f : -1f;
            // t is the aim's angle above level divided by 70 degrees and clamped to 0..1, so a
            // level or downward aim gives 0 and 70 degrees or more gives 1.
            float t = Mathf.Clamp01(Mathf.Atan2(aim.y, Mathf.Abs(aim.z)) * Mathf.Rad2Deg / 70f);
            // A level aim gives 72 degrees at speed 13, a velocity of about (0, 12.4, 4.0). An aim
            // of 35 degrees gives 62 degrees at 18. At 70 degrees or more it is 52 degrees at 23,
            // about (0, 18.1, 14.2).
            float degrees = Mathf.Lerp(72f, 52f, t);
            float speed = Mathf.Lerp(13f, 23f, t);
            var vel = new Vector3(0f, Mathf.Sin(degrees * Mathf.Deg2Rad), Mathf.Cos(degrees * Mathf.Deg2Rad) * side) * speed;

            var shell = new WeaponModel()
                .Box(Vector3.zero, new Vector3(0.12f, 0.14f, 0.32f))
                .Box(new Vector3(0f, 0f, 0.20f), new Vector3(0.1f, 0.1f, 0.1f)).Paint("Explosive")
                .Box(new Vector3(0f, 0f, -0.2f), new Vector3(0.14f, 0.16f, 0.06f)).Paint("gray");

            var b = Projectile.Fire<Bomb>(Owner, Muzzle, vel, shell,
                new Color(1f, 1f, 1f, 0.35f), 0.08f, 0.25f);
            b.Gravity = 1.2f;
            b.Radius = 0.16f;
            b.Life = 6f;                                                           // long arcs are the point
            b.Damage = 0f;
            b.ExplodeOnContact = true;
            // Bomb.Tick plays the whistle once, the first time the shell's downward speed goes
            // past 2.
            b.WhistleWhenFalling = true;
            b.OnFuse = x =>
            {
                Blast.Game(x.transform.position, x.Owner, 1.15f, 6f, 0.6f);
            };

            Sounds.Play(Owner, Snd.FlakShot);
            Fx.Flash(Muzzle, new Color(1f, 0.8f, 0.5f));
            Moves.Push(Owner, -vel.normalized * 3f);                               // recoil
            return true;
        }
    }
}
