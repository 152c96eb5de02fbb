/*
 * Defines a gun that fires a fast orb with no damage or push; when the orb hits a player, the
 * shooter and that player trade places. Each is teleported by the offset between the two body
 * centres, with ghosts, flashes and rings at both ends and a line joining them. A wall hit or
 * expiry just fizzles the orb out.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    /// <summary>
    /// Hit someone and you trade places. No damage either way.
    /// </summary>
    internal static class SwapGun
    {
        /// <summary>
        /// Shared colour for the model, the orb, the ghosts and the swap effects.
        /// </summary>
        public static readonly Color Purple = new Color(0.8f, 0.4f, 1f);

        public static WeaponDefinition Define()
        {
            WeaponModel m = new WeaponModel { Grip = new Vector3(0f, -0.05f, -0.05f), Muzzle = new Vector3(0f, 0.08f, 0.5f) };
            m.Box(new Vector3(0f, -0.119f, -0.059f), new Vector3(0.07f, 0.231f, 0.09f), 14f);
            m.Box(new Vector3(0f, 0.04f, 0.08f), new Vector3(0.09f, 0.14f, 0.38f));
            m.Disc(new Vector3(0f, 0.08f, 0.36f), 0.26f, 0.08f);
            m.Glow(new Vector3(0f, 0.08f, 0.42f), new Vector3(0.05f, 0.08f, 0.08f), Purple, 2.5f);
            m.Glow(new Vector3(0f, 0.12f, -0.02f), new Vector3(0.1f, 0.03f, 0.18f), Purple, 1.6f);

            WeaponDefinition def = new WeaponDefinition("arsenal.swapgun", "SWAP GUN", VanillaWeapon.Gun)
            {
                Category = "party",
                Description = "Trade places with whoever you hit.",
            };
            def.Stats.Add("DAMAGE", "NONE, SWAPS");
            def.Rarity = 5;
            def.Ammo = 3;
            def.Cooldown = 0.6f;
            def.Model = m;
            def.Behaviour = typeof(SwapGunBehaviour);
            return def;
        }
    }

    internal sealed class SwapGunBehaviour : WeaponBehaviour
    {
        public override bool OnAttack()
        {
            WeaponModel bullet = new WeaponModel()
                .Ball(Vector3.zero, 0.22f, SwapGun.Purple)
                .Glow(Vector3.zero, new Vector3(0.12f, 0.12f, 0.12f), Color.white, 2.5f);

            // At speed 40 with a life of 1, the orb covers roughly 40 units before it expires.
            Projectile p = Projectile.Fire<SwapOrb>(Owner, Muzzle, Aim * 40f, bullet, SwapGun.Purple, 0.22f, 0.25f);
            p.Radius = 0.2f;
            p.Life = 1f;
            // Damage and push are zeroed so a hit does nothing but swap.
            p.Damage = 0f;
            p.Push = 0f;

            Sounds.Play(Owner, Snd.Fizzle, 0.6f);
            return true;
        }
    }

    internal sealed class SwapOrb : Projectile
    {
        protected override void OnHitPlayer(PlayerHit h)
        {
            Controller from = Owner;
            Controller to = h.Victim;
            // If the shooter is gone or dead, the orb just vanishes and nobody moves.
            if (from == null || Players.IsDead(from)) { Die(); return; }

            // Both centres are read before either teleport, so each side moves by the same offset
            // reversed: a shooter at (0,1,0) and a target at (0,1,8) move +8 and -8 along z.
            Vector3 a = Players.Center(from);
            Vector3 b = Players.Center(to);

            Fx.Ghosts(from, b - a, 3, SwapGun.Purple);
            Fx.Ghosts(to, a - b, 3, SwapGun.Purple);

            Moves.Teleport(from, b - a);
            Moves.Teleport(to, a - b);

            foreach (Vector3 p in new[] { a, b })
            {
                Fx.Flash(p, SwapGun.Purple, 1.8f, 0.3f);
                Blast.Ring(p, 1.6f, SwapGun.Purple, 0.3f);
            }
            Fx.Line("WF Swap", a, b, SwapGun.Purple, 0.25f, 0.35f, 2.5f, false);
            Sounds.Play(from, Snd.Swap, 1f);
            Fx.Shake(Vector3.up * 0.4f);
            // The orb dies after one swap, so it cannot swap again.
            Die();
        }

        protected override void OnHitWall(RaycastHit h) { Fizzle(); }
        protected override void OnExpire() { Fizzle(); }

        private void Fizzle()
        {
            Fx.Flash(transform.position, SwapGun.Purple, 0.7f, 0.2f);
            Sounds.Play(Owner, Snd.Fizzle, 0.4f);
            Die();
        }
    }
}
