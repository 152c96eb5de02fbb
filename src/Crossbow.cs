/*
 * Defines a bolt-firing weapon. CrossbowBehaviour launches one BoltShot along the aim with the
 * model from Bolt and pushes the shooter backward. BoltShot damages a player it hits and pins the
 * hit part for 1.5 s if a wall lies within 2.6 units beyond the impact point. On a player or a
 * wall, it stores its pose relative to what it hit, and LateUpdate carries it along until it is
 * destroyed 4 seconds later.
 */
namespace Arsenal
{
    using UnityEngine;
    using WeaponFramework;

    internal static class Crossbow
    {
        public const float Speed = 68f;
        public const float Damage = 52f;
        public const float PinReach = 2.6f;
        public const float PinTime = 1.5f;

        /// <summary>
        /// Builds the bolt: a shaft, a gray head at the front, and two gray fins angled ±25° at the
        /// tail.
        /// </summary>
        public static WeaponModel Bolt()
        {
            return new WeaponModel()
                .Box(new Vector3(0f, 0f, -0.25f), new Vector3(0.03f, 0.03f, 0.55f))
                .Box(new Vector3(0f, 0f, 0.05f), new Vector3(0.03f, 0.05f, 0.10f)).Paint("gray")
                .Box(new Vector3(0f, 0.03f, -0.48f), new Vector3(0.02f, 0.05f, 0.10f), -25f).Paint("gray")
                .Box(new Vector3(0f, -0.03f, -0.48f), new Vector3(0.02f, 0.05f, 0.10f), 25f).Paint("gray");
        }

        public static WeaponDefinition Define()
        {
            var m = new WeaponModel { Grip = new Vector3(0f, -0.06f, -0.12f), Muzzle = new Vector3(0f, 0.04f, 0.62f) };
            m.Box(new Vector3(0f, -0.145f, -0.14f), new Vector3(0.07f, 0.23f, 0.09f), 14f);
            m.Box(new Vector3(0f, -0.04f, -0.42f), new Vector3(0.07f, 0.13f, 0.34f), -6f);
            m.Box(new Vector3(0f, 0f, 0.15f), new Vector3(0.08f, 0.09f, 0.80f));
            m.Box(new Vector3(0f, 0.195f, 0.47f), new Vector3(0.06f, 0.05f, 0.36f), 73f);
            m.Box(new Vector3(0f, -0.195f, 0.47f), new Vector3(0.06f, 0.05f, 0.36f), -73f);
            m.Box(new Vector3(0f, 0.21f, 0.25f), new Vector3(0.015f, 0.015f, 0.45f), -41f, collide: false).Paint("gray");
            m.Box(new Vector3(0f, -0.21f, 0.25f), new Vector3(0.015f, 0.015f, 0.45f), 41f, collide: false).Paint("gray");
            m.Box(new Vector3(0f, 0.05f, 0.25f), new Vector3(0.03f, 0.03f, 0.55f)).Paint("gray");
            return new WeaponDefinition("arsenal.crossbow", "CROSSBOW", default(VanillaWeapon))
            {
                Category = "rifles",
                Description = "Pins them to walls nearby.",
                Stats = { { "DAMAGE", "52 + PIN" } },
                Rarity = 6, Ammo = 5, Cooldown = 0.75f,
                Model = m,
                Behaviour = typeof(CrossbowBehaviour),
            };
        }
    }

    internal sealed class CrossbowBehaviour : WeaponBehaviour
    {
        public override bool OnAttack()
        {
            // The bolt leaves exactly along Aim with no random spread.
            var dir = Aim;
            var bolt = Projectile.Fire<BoltShot>(Owner, Muzzle, dir * Crossbow.Speed, Crossbow.Bolt(),
                                                 new Color(1f, 1f, 1f, 0.5f), 0.05f, 0.08f);
            bolt.Damage = Crossbow.Damage;
            bolt.Push = 8f;
            bolt.Gravity = 0.12f;
            bolt.Radius = 0.08f;
            bolt.Life = 2f;
            Sounds.Play(Owner, Snd.Twang, 1f);
            // The recoil is twice the aim direction, reversed, applied to the shooter.
            Moves.Push(Owner, -dir * 2f);   // it kicks hard
            return true;
        }
    }

    // Follows whatever it hits, so a body or a fence moving takes the
    // bolt with it instead of it hanging there in empty space.
    internal sealed class BoltShot : Projectile
    {
        private Transform follow;
        private Vector3 local;
        private Quaternion rot;

        protected override void OnHitPlayer(PlayerHit h)
        {
            Hits.Damage(Owner, h, Damage, Velocity, Push, false);
            Sounds.Play(Owner, Snd.BoltHit, 1f);

            // Pin the hit part when a wall is close behind it.
            var dir = Velocity.normalized;
            // Casts from the impact point onward along the bolt's travel, up to PinReach = 2.6
            // units.
            if (WallBehind(h.Point, dir, out var wall))
            {
                Status.Pin(h.Part, Crossbow.PinTime);
                Fx.Flash(wall.point, Color.white, 0.6f, 0.12f);
            }
            // The bolt sticks into the hit part whether or not a pin happened.
            StickIn(h.Part.transform);
        }

        protected override void OnHitWall(RaycastHit h)
        {
            Sounds.Play(Owner, Snd.BoltHit, 0.7f);
            // Moves the bolt 0.18 units further along its path so it sits into the surface.
            transform.position += Velocity.normalized * 0.18f;
            StickIn(h.collider.transform);
            Destroy(gameObject, 4f);
        }

        private void StickIn(Transform t)
        {
            Stick();
            follow = t;
            // local and rot hold the bolt's pose in the target's space; LateUpdate turns them back
            // into world space each frame, so the bolt moves and turns with the target.
            local = t.InverseTransformPoint(transform.position);
            rot = Quaternion.Inverse(t.rotation) * transform.rotation;
            Destroy(gameObject, 4f);
        }

        private void LateUpdate()
        {
            // If the target is destroyed after sticking, the bolt goes with it; before StickIn has
            // run, follow is null and this returns without touching the transform.
            if (follow == null) { if (Stuck) Destroy(gameObject); return; }
            var p = follow.TransformPoint(local);
            // Forces x back to 0 after the transform, because the target's own motion could
            // otherwise carry the bolt off the plane.
            p.x = 0f;                                   // never leaves the plane
            transform.position = p;
            transform.rotation = follow.rotation * rot;
        }

        private static bool WallBehind(Vector3 from, Vector3 dir, out RaycastHit hit)
        {
            hit = default;
            foreach (var h in Physics.RaycastAll(from, dir, Crossbow.PinReach, ~0, QueryTriggerInteraction.Ignore))
            {
                // Only a collider that Moves.IsWall accepts counts; other colliders along the ray
                // are passed over.
                if (Moves.IsWall(h.collider)) { hit = h; return true; }
            }
            return false;
        }
    }
}
