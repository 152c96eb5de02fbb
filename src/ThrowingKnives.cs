using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // Five knives on a belt. Each one spins to where it points and bites the
    // first body it touches; if it finds a wall it sticks there too.
    internal static class ThrowingKnives
    {
        public const float Speed = 48f;
        public const float Damage = 30f;

        public static WeaponModel Knife()
        {
            // long axis is Z so LookRotation points the blade along its travel
            return new WeaponModel()
                .Box(new Vector3(0f, 0f, -0.12f), new Vector3(0.04f, 0.05f, 0.16f), shadow: true)  // hilt
                .Box(new Vector3(0f, 0f, 0.08f), new Vector3(0.025f, 0.07f, 0.26f), -3f, shadow: true).Paint("gray");
        }

        public static WeaponDefinition Define()
        {
            WeaponModel m = new WeaponModel
            {
                Grip = new Vector3(0f, 0f, -0.08f),
                Muzzle = new Vector3(0f, 0f, 0.25f)
            };
            // the knife lies along your grip; that is how you hold one
            m.Box(new Vector3(0f, 0f, -0.06f), new Vector3(0.04f, 0.05f, 0.16f), shadow: true);
            m.Box(new Vector3(0f, 0f, 0.14f), new Vector3(0.025f, 0.07f, 0.26f), -3f, shadow: true).Paint("gray");
            m.Box(new Vector3(0f, -0.075f, -0.06f), new Vector3(0.04f, 0.05f, 0.16f), 25f, shadow: true);
            m.Box(new Vector3(0f, -0.105f, 0.12f), new Vector3(0.025f, 0.07f, 0.26f), 22f, shadow: true).Paint("gray");
            var r = new WeaponDefinition("arsenal.throwingknives", "THROWING KNIVES", VanillaWeapon.Flamethrower)
            {
                Category = "gadgets",
                Description = "Five throwing knives.",
                Rarity = 8,
                Ammo = 5,
                Cooldown = 0.28f,
                Model = m,
                Behaviour = typeof(ThrowingKnivesBehaviour)
            };
            r.Stats.Add("DAMAGE", "30");
            return r;
        }
    }

    internal sealed class ThrowingKnivesBehaviour : WeaponBehaviour
    {
        public override bool OnAttack()
        {
            KnifeShot k = Projectile.Fire<KnifeShot>(Owner, Muzzle, Aim * ThrowingKnives.Speed,
                ThrowingKnives.Knife(), radius: 0.12f, gravity: 0.15f);
            k.Damage = ThrowingKnives.Damage;
            k.Push = 5f;
            // These overwrite the gravity and radius passed to Fire just above.
            k.Gravity = 0.25f;            // real knives drop
            k.Radius = 0.10f;             // a blade is not a fist
            k.Life = 2f;
            k.FaceVelocity = false;       // it is already pointing its own way
            Sounds.Play(Owner, Snd.Whoosh, 0.6f);
            return true;
        }
    }

    internal sealed class KnifeShot : Projectile
    {
        private float spin;
        private Transform follow;
        private Vector3 local;
        private Quaternion rot;

        protected override void Tick(float dt)
        {
            spin += dt * 1500f;
            // The knife spins 1500 degrees per second about its own side axis while pointing along
            // its flight.
            transform.rotation = Quaternion.LookRotation(Velocity) * Quaternion.Euler(spin, 0f, 0f);
        }

        protected override void OnHitPlayer(PlayerHit h)
        {
            Hits.Damage(Owner, h, Damage, Velocity, Push, false);
            Sounds.Play(Owner, Snd.Thunk, 0.9f);
            // a knife leaves a knife in them, so the body has a blade in it
            StickIn(h.Part.transform);
        }

        protected override void OnHitWall(RaycastHit h)
        {
            Sounds.Play(Owner, Snd.Clink, 0.6f);
            // keep the blade on its travel line at its actual entry angle
            transform.rotation = Quaternion.LookRotation(Velocity);
            // Pushes it 0.12 along its travel so the blade sits into the surface.
            transform.position += Velocity.normalized * 0.12f;
            StickIn(h.collider.transform);
        }

        private void StickIn(Transform t)
        {
            Stick();
            follow = t;
            // Stores the offset and angle relative to the hit object so the knife can follow it.
            local = t.InverseTransformPoint(transform.position);
            rot = Quaternion.Inverse(t.rotation) * transform.rotation;
            // A stuck knife lasts at most 3 s.
            Object.Destroy(gameObject, 3f);
        }

        private void LateUpdate()
        {
            if (!Stuck) return;
            // If what it stuck to is destroyed or disabled, the knife goes too.
            if (follow == null || !follow.gameObject.activeInHierarchy)
            {
                Object.Destroy(gameObject);
                return;
            }
            // depth stays put so the model's eased offset cannot pull it off its line;
            // position AND angle are kept, so a held body draws the blade where it hit
            Vector3 at = follow.TransformPoint(local);
            // x is pinned to 0, keeping the knife in the play plane.
            at.x = 0f;
            transform.position = at;
            transform.rotation = follow.rotation * rot;
        }
    }
}
