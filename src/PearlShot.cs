/*
 * A projectile that, when it hits a wall, an object or a player, teleports its owner to the hit
 * point, pushed off the surface. At both the departure and arrival points it shows a flash, a ring
 * and particles, then plays a warp sound. Warp is static and public, so code other than a live
 * shot can also move a player this way.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    internal sealed class PearlShot : Projectile
    {
        protected override void OnHitWall(RaycastHit h) => Land(h.point, h.normal);
        protected override void OnHitObject(Rigidbody rb, RaycastHit h) => Land(h.point, h.normal);
        protected override void OnHitPlayer(PlayerHit h) => Land(h.Point, Vector3.up);

        private void Land(Vector3 at, Vector3 normal)
        {
            // A hit reported after the projectile is already dead must not warp the owner a second
            // time.
            if (Dead) return;
            Warp(Owner, at, normal);
            Die();
        }

        public static void Warp(Controller player, Vector3 at, Vector3 normal)
        {
            if (player == null || Players.IsDead(player)) return;
            // The normal is kept in the y-z plane. A purely sideways x normal such as (1,0,0)
            // becomes zero and falls back to up.
            normal.x = 0f;
            if (normal.sqrMagnitude < 1e-4f) normal = Vector3.up;
            normal.Normalize();
            // Floors (y > 0.5) push 1.25 out, ceilings (y < -0.5) push 1.4 out, and walls push 0.6
            // out. For example, a floor hit at (0,0,0) arrives at (0,1.25,0).
            Vector3 arrival = at + ((normal.y > 0.5f) ? 1.25f : (normal.y < -0.5f) ? 1.4f : 0.6f) * normal;
            Vector3 from = Players.Center(player);
            Burst(from);
            WarpParticles.Burst(from, 8);
            // The move is given as a displacement from the player's center, so arrival itself
            // becomes the new center.
            Moves.Teleport(player, arrival - from, true);
            if (WarpPearl.BenchLog) Plugin.Log.LogInfo("Warp Pearl: warp from " + from + " to " + arrival);
            Burst(arrival);
            WarpParticles.Burst(arrival, 16);
            AudioClip[] clips = Mc.Sounds("warp_pearl_teleport");
            // A random clip from the warp_pearl_teleport set is used when one is found; otherwise
            // Snd.Warp plays.
            Sounds.Play(player, (clips != null) ? clips[Random.Range(0, clips.Length)] : Snd.Warp, 1f);
        }
        private static void Burst(Vector3 at)
        {
            Fx.Flash(at, WarpPearl.Warp, 1.3f, 0.25f);
            Blast.Ring(at, 1.1f, WarpPearl.Warp, 0.3f);
        }
    }
}
