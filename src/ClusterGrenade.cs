/*
 * Defines the cluster grenade. ClusterGrenadeBehaviour.OnAttack throws a full-size grenade Bomb
 * with no contact fuse, so it bounces until its 1.3-second life runs out. Its OnFuse is
 * SplitApart, which fires five smaller bomblet Bombs from its position, each with a random fuse
 * and a blast in its own OnFuse. Grenade builds the model for both, scaled by size.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // A thrown grenade that bursts in the air into five bomblets, each going off
    // on its own short fuse.
    internal static class ClusterGrenade
    {
        public static readonly Color Band = new Color(1f, 0.55f, 0.1f);

        public static WeaponModel Grenade(float size)
        {
            return new WeaponModel()
                .Ball(Vector3.zero, 0.26f * size)
                .Box(new Vector3(0f, 0.13f * size, 0f), new Vector3(0.07f, 0.07f, 0.07f) * size)
                .Paint("gray")
                .Glow(Vector3.zero, new Vector3(0.24f, 0.05f, 0.27f) * size, Band, 1.4f);
        }

        public static WeaponDefinition Define()
        {
            var model = new WeaponModel
            {
                Grip = new Vector3(0f, -0.05f, -0.10f),
                Muzzle = new Vector3(0f, 0.07f, 0.55f),
            };
            model.Box(new Vector3(0f, -0.141f, -0.098f), new Vector3(0.07f, 0.219f, 0.09f), 12f);
            model.Box(new Vector3(0f, 0.02f, 0.05f), new Vector3(0.1f, 0.15f, 0.48f));
            model.Cylinder(new Vector3(0f, 0.07f, 0.38f), 0.16f, 0.34f);
            model.Disc(new Vector3(0f, -0.08f, 0.12f), 0.22f, 0.12f).Paint("gray");
            model.Glow(new Vector3(0f, -0.08f, 0.12f), new Vector3(0.13f, 0.04f, 0.04f), Band, 1.5f);

            var d = new WeaponDefinition("arsenal.clustergrenade", "CLUSTER GRENADE", VanillaWeapon.Grenade)
            {
                Category = "explosives",
                Description = "Splits into five bomblets.",
            };
            d.Stats.Add("DAMAGE", "UP TO 30 X5");
            d.Rarity = 5;
            d.Ammo = 3;
            d.Cooldown = 0.6f;
            d.Model = model;
            d.Behaviour = typeof(ClusterGrenadeBehaviour);
            return d;
        }
    }

    internal sealed class ClusterGrenadeBehaviour : WeaponBehaviour
    {
        public override bool OnAttack()
        {
            // Tilts the throw upward before normalizing: a level aim (0,0,1) becomes about
            // (0,0.148,0.989), roughly 8.5 degrees above level.
            var dir = (Aim + Vector3.up * 0.15f).normalized;
            var b = Projectile.Fire<Bomb>(Owner, Muzzle, dir * 19f,
                ClusterGrenade.Grenade(1f), null, 0.12f, 0.15f);
            b.Gravity = 1f;
            b.Radius = 0.15f;
            b.Life = 1.3f;
            b.Damage = 4f;           // the pop's a kick, not a killer; the five bomblets do the work
            b.Push = 2f;
            b.FaceVelocity = false;
            b.Bounciness = 0.5f;
            // Bomb.Fuse clears OnFuse before calling it and calls Die afterwards, so SplitApart
            // runs once and reads the grenade's position first.
            b.OnFuse = SplitApart;
            Sounds.Play(Owner, Snd.StickyFire, 1f);
            return true;
        }

        // Break into five bomblets scattered up and out, owned by the thrower.
        private static void SplitApart(Bomb b)
        {
            Vector3 at = b.transform.position;
            for (int i = 0; i < 5; i++)
            {
                // The velocity is set outright, not added to the grenade's: 7 to 11 up and -7 to 7
                // along z, with x held at zero.
                var v = new Vector3(0f, UnityEngine.Random.Range(7f, 11f), UnityEngine.Random.Range(-7f, 7f));
                var bomblet = Projectile.Fire<Bomb>(b.Owner, at, v, ClusterGrenade.Grenade(0.6f), null, 0.12f, 0.15f);
                bomblet.Gravity = 1f;
                bomblet.Radius = 0.1f;
                // Each fuse is drawn separately between 0.45 and 0.85 seconds, so the five blasts
                // are staggered.
                bomblet.Life = UnityEngine.Random.Range(0.45f, 0.85f);
                // At zero, Bomb.OnHitPlayer skips the hit damage and the bomblet bounces off the
                // player; only its blast hurts.
                bomblet.Damage = 0f;
                bomblet.FaceVelocity = false;
                bomblet.Bounciness = 0.4f;
                bomblet.OnFuse = x =>
                {
                    Blast.Game(x.transform.position, x.Owner, 0.6f, 3f, 0.25f);
                };
            }
            Fx.Flash(at, ClusterGrenade.Band, 1f, 0.12f);
            Sounds.Play(b.Owner, Snd.FlakBurst, 0.8f);
        }
    }
}
