using BepInEx.Logging;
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
            if (Dead) return;
            Warp(Owner, at, normal);
            Die();
        }

        public static void Warp(Controller o, Vector3 at, Vector3 normal)
        {
            if (o == null || Players.IsDead(o)) return;
            // The x part of the normal is dropped, keeping the arrival point on the same x as the
            // landing point.
            normal.x = 0f;
            if (normal.sqrMagnitude < 1e-4f) normal = Vector3.up;
            normal.Normalize();
            // The offset depends on the surface: 1.25 above floors, 1.4 below ceilings and 0.6
            // from walls, so the player isn't placed inside the geometry.
            Vector3 d = at + ((normal.y > 0.5f) ? 1.25f : (normal.y < -0.5f) ? 1.4f : 0.6f) * normal;
            Vector3 from = Players.Center(o);
            Burst(from);
            WarpParticles.Burst(from, 8);
            // The move is given as a displacement from the player's center, so d itself becomes
            // the new center.
            Moves.Teleport(o, d - from, true);
            if (WarpPearl.BenchLog) Plugin.Log.LogInfo("Warp Pearl: warp from " + from + " to " + d);
            Burst(d);
            WarpParticles.Burst(d, 16);
            AudioClip[] aw = Mc.Sounds("warp_pearl_teleport");
            Sounds.Play(o, (aw != null) ? aw[Random.Range(0, aw.Length)] : Snd.Warp, 1f);
        }
        private static void Burst(Vector3 at)
        {
            Fx.Flash(at, WarpPearl.Warp, 1.3f, 0.25f);
            Blast.Ring(at, 1.1f, WarpPearl.Warp, 0.3f);
        }
    }
}
