/*
 * Defines the bouncy bomb weapon and its attack. Define builds the held model and a definition
 * whose Behaviour is BouncyBombBehaviour, and OnAttack fires a rubber-ball Bomb whose settings let
 * the Bomb class decide when it goes off, running the blast through OnFuse.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // A rubber ball that ricochets off everything and goes off on the fourth bounce
    // or when it hits a player.
    internal static class BouncyBomb
    {
        public static readonly Color Rubber = new Color(0.95f, 0.25f, 0.55f);

        public static WeaponDefinition Define()
        {
            var model = new WeaponModel
            {
                Grip = new Vector3(0f, -0.05f, -0.10f),
                Muzzle = new Vector3(0f, 0.07f, 0.55f),
            };
            model.Box(new Vector3(0f, -0.141f, -0.098f), new Vector3(0.07f, 0.219f, 0.09f), 12f);
            model.Box(new Vector3(0f, 0.02f, 0.08f), new Vector3(0.1f, 0.15f, 0.42f));
            model.Disc(new Vector3(0f, 0.07f, 0.42f), 0.26f, 0.10f);
            model.Ball(new Vector3(0f, 0.07f, 0.45f), 0.2f, Rubber, false);

            var d = new WeaponDefinition("arsenal.bouncybomb", "BOUNCY BOMB", VanillaWeapon.Grenade)
            {
                Category = "explosives",
                Description = "Blows up on the fourth bounce or on a player.",
            };
            d.Stats.Add("DAMAGE", "UP TO 50");
            d.Rarity = 6;
            d.Ammo = 3;
            d.Cooldown = 0.5f;
            d.Model = model;
            d.Behaviour = typeof(BouncyBombBehaviour);
            return d;
        }
    }

    internal sealed class BouncyBombBehaviour : WeaponBehaviour
    {
        public override bool OnAttack()
        {
            var ball = new WeaponModel()
                .Ball(Vector3.zero, 0.30f, BouncyBomb.Rubber)
                .Glow(new Vector3(-0.05f, 0.06f, 0.06f), new Vector3(0.06f, 0.06f, 0.06f), Color.white, 2f);

            // The launch velocity is Aim scaled by 21.
            var b = Projectile.Fire<Bomb>(Owner, Muzzle, Aim * 21f, ball,
                null, 0.12f, 0.15f);
            b.Gravity = 1f;
            b.Radius = 0.16f;
            // If the ball is still moving after 4 seconds, OnExpire calls Fuse, so a ball that
            // never reaches its fourth bounce still goes off.
            b.Life = 4f;
            b.FaceVelocity = false;
            b.Bounciness = 0.88f;      // live and hot; the cap is the fourth bounce
            // Bomb counts only wall hits in OnHitWall, so hits on players and rigidbodies don't
            // count; the fourth wall hit bounces and then calls Fuse.
            b.MaxBounces = 4;
            // With this set, Bomb.OnHitPlayer calls Fuse instead of reflecting the ball.
            b.ExplodeOnPlayer = true;
            b.BoingSound = true;
            b.OnFuse = x =>
            {
                Blast.Game(x.transform.position, x.Owner, 0.9f, 5f, 0.4f);
            };

            Sounds.Play(Owner, Snd.Boing, 0.7f);
            return true;
        }
    }
}
