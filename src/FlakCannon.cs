/*
 * Defines the flak cannon and its firing behaviour: each attack launches a slow, short-fused shell
 * that bursts into a fan of shrapnel projectiles. The shell bursts when it hits a player, when it
 * touches a wall, or when its Life of Fuse seconds runs out. Each of these paths ends in Burst,
 * which spawns the shards, plays the effects and kills the shell. Define builds the model and a
 * definition that names FlakCannonBehaviour as its behaviour.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // A fat breech-loading gun that bursts into a shotgun of shrapnel a few steps
    // ahead.

    internal static class FlakCannon
    {
        public const float Speed = 36f;
        /// <summary>
        /// Used as the shell's Life, so at Speed 36 the shell bursts after roughly 36 × 0.3 = 10.8
        /// units of flight.
        /// </summary>
        public const float Fuse = 0.3f;
        /// <summary>
        /// A float count: Burst loops against it and uses Shards - 1 for the angle step.
        /// </summary>
        public const float Shards = 8f;
        public const float ShardSpeed = 42f;
        public const float ShardDamage = 9f;
        /// <summary>
        /// Half-angle of the shard fan, in degrees.
        /// </summary>
        public const float Cone = 28f;

        public static readonly Color Hot = new Color(1f, 0.7f, 0.3f);

        public static WeaponDefinition Define()
        {
            var model = new WeaponModel { Grip = new Vector3(0, -0.06f, -0.12f), Muzzle = new Vector3(0, 0.07f, 0.78f) };
            // stock: thick grip, huge body, a wide barrel
            model.Box(new Vector3(0, -0.098f, -0.127f), new Vector3(0.08f, 0.307f, 0.1f), 14f);
            model.Box(new Vector3(0, -0.037f, -0.345f), new Vector3(0.08f, 0.16f, 0.47f), -6f);
            model.Box(new Vector3(0, 0.04f, 0.08f), new Vector3(0.12f, 0.2f, 0.5f));
            model.Cylinder(new Vector3(0, 0.07f, 0.55f), 0.16f, 0.48f);
            model.Box(new Vector3(0, 0.07f, 0.78f), new Vector3(0.12f, 0.22f, 0.05f)).Paint("gray");
            // a breech block with the hot tag
            model.Box(new Vector3(0, -0.1f, 0.25f), new Vector3(0.1f, 0.12f, 0.2f), 0f, Hot);
            return new WeaponDefinition("arsenal.flakcannon", "FLAK CANNON", VanillaWeapon.Shotgun)
            {
                Category = "shotguns",
                Description = "Bursts into shrapnel a few steps ahead.",
                Stats = { { "DAMAGE", "UP TO 80" } },
                Rarity = 7,
                Ammo = 5,
                Cooldown = 0.7f,
                Model = model,
                Behaviour = typeof(FlakCannonBehaviour)
            };
        }
    }

    internal sealed class FlakCannonBehaviour : WeaponBehaviour
    {
        public override bool OnAttack()
        {
            var m = new WeaponModel().Box(Vector3.zero, new Vector3(0.1f, 0.13f, 0.2f)).Glow(new Vector3(0, 0, -0.1f), new Vector3(0.11f, 0.1f, 0.05f), FlakCannon.Hot, 2.5f);
            var shell = Projectile.Fire<FlakShell>(Owner, Muzzle, Aim * FlakCannon.Speed, m, FlakCannon.Hot, 0.12f, 0.12f);
            shell.Gravity = 0.3f;
            shell.Radius = 0.12f;
            shell.Damage = 10f;
            shell.Push = 4f;
            // Setting Life to Fuse makes OnExpire the timed burst.
            shell.Life = FlakCannon.Fuse;
            Sounds.Play(Owner, Snd.FlakShot);
            // Recoil pushes the shooter back against the aim.
            Moves.Push(Owner, -Aim * 4f);
            Fx.Shake(Aim * 0.5f);
            return true;
        }
    }

    // The shell: it bursts the moment the fuse runs out. Hitting a wall or a man
    // early opens it on contact.
    internal sealed class FlakShell : Projectile
    {
        /// <summary>
        /// The direct victim takes the shell's own 10 damage before the burst, on top of any shards
        /// that reach them.
        /// </summary>
        protected override void OnHitPlayer(PlayerHit h) { Hits.Damage(Owner, h, Damage, Velocity, Push); Burst(); }

        /// <summary>
        /// Bounce is called before Burst, so the fan is aimed along whatever Velocity Bounce
        /// leaves.
        /// </summary>
        protected override void OnHitWall(RaycastHit h) { Bounce(h); Burst(); }

        protected override void OnExpire() { Burst(); }

        private void Burst()
        {
            // Dead stops a second burst if the shell is reached again after Die.
            if (Dead) return;
            Vector3 at = transform.position;
            // If the shell has nearly stopped, under 0.1 units per second, the fan falls back to
            // world forward.
            Vector3 fwd = Velocity.sqrMagnitude > 0.01f ? Velocity.normalized : Vector3.forward;
            for (int i = 0; i < FlakCannon.Shards; i++)
            {
                // Angles step evenly from -Cone to +Cone. With 8 shards the step is 56 / 7 = 8
                // degrees, giving -28, -20 … 28, each jittered by up to 4 degrees. Max(1, …) keeps
                // a single shard from dividing by zero.
                float a = Mathf.Lerp(-FlakCannon.Cone, FlakCannon.Cone, i / (Mathf.Max(1f, FlakCannon.Shards - 1f))) + Random.Range(-4f, 4f);
                // Rotating about world x keeps every shard in the y–z plane.
                Vector3 dir = Quaternion.AngleAxis(a, Vector3.right) * fwd;
                var s = Projectile.Fire<Projectile>(Owner, at, dir * FlakCannon.ShardSpeed * Random.Range(0.85f, 1.1f), null, FlakCannon.Hot, 0.05f, 0.06f);
                s.Damage = FlakCannon.ShardDamage; s.Push = 3f; s.Radius = 0.06f; s.Life = 0.32f; s.Gravity = 0.15f; s.OwnerGrace = 0.05f;
            }
            Fx.Flash(at, FlakCannon.Hot, 1.3f, 0.15f);
            Blast.Ring(at, 0.9f, FlakCannon.Hot, 0.15f);
            Sounds.Play(Owner, Snd.FlakBurst);
            Die();
        }
    }
}
