using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // A fully automatic nail gun: a short cooldown and a 40-nail magazine.
    internal static class NailGun
    {
        public const float Speed = 85f;
        public const float Damage = 10f;

        public static WeaponDefinition Define()
        {
            Color gold = new Color(1.0f, 0.75f, 0.1f);
            var body = new WeaponModel { Grip = new Vector3(0, -0.06f, -0.12f), Muzzle = new Vector3(0, 0.05f, 0.56f) };
            // The grip box leans at 10 degrees; the other boxes pass 0 or -20.
            body.Box(new Vector3(0, -0.121f, -0.157f), new Vector3(0.08f, 0.24f, 0.09f), 10f, null, true);   // grip
            body.Box(new Vector3(0, 0.04f, 0.1f), new Vector3(0.12f, 0.17f, 0.52f), 0f, gold, true);
            body.Box(new Vector3(0, 0.05f, 0.45f), new Vector3(0.08f, 0.08f, 0.2f), 0f, null, true);          // nose
            body.Box(new Vector3(0, -0.11f, 0.15f), new Vector3(0.06f, 0.07f, 0.55f), -20f, null, true).Paint("gray");
            body.Box(new Vector3(0, -0.26f, -0.19f), new Vector3(0.1f, 0.08f, 0.17f), 0f, null, true);        // slanted handle

            // Built on the ZSpear as its base weapon; a 0.085 second cooldown is about 11.8 shots
            // a second, so the 40 nails last roughly 3.4 seconds of held fire.
            var def = new WeaponDefinition("arsenal.nailgun", "NAIL GUN", VanillaWeapon.ZSpear)
            {
                Category = "heavy", Description = "Full auto.",
                Rarity = 8, Ammo = 40, Cooldown = 0.085f, Model = body,
                Behaviour = typeof(NailGunBehaviour)
            };
            def.Stats.Add("DAMAGE", "10");
            return def;
        }
    }

    internal sealed class NailGunBehaviour : WeaponBehaviour
    {
        public override bool OnAttack()
        {
            // Spray, not a straight line: each nail leaves with a little cone around the aim.
            Vector3 dir = (Aim + Random.insideUnitSphere * 0.035f).normalized;
            var mdl = new WeaponModel().Box(new Vector3(0, 0, -0.08f), new Vector3(0.02f, 0.02f, 0.2f), 0, null, true)
                .Paint("gray").Box(new Vector3(0, 0, -0.18f), new Vector3(0.025f, 0.06f, 0.02f), 0, null, true).Paint("gray");
            // Speed 85 along the spread direction; the nail's own damage, push and life are set on
            // the shot right after firing.
            var s = Projectile.Fire<NailShot>(Owner, Muzzle, dir * NailGun.Speed, mdl, null, 0.12f, 0.15f);
            s.Damage = NailGun.Damage; s.Push = 1.5f; s.Radius = 0.06f;
            s.Gravity = 0.05f; s.Life = 1.0f;
            Sounds.Play(Owner, Snd.NailShot, 0.8f);
            // Recoil pushes the shooter's torso opposite the shot, at 0.6 per nail.
            Moves.PushTorso(Owner, -dir * 0.6f);
            Fx.Shake(dir * 0.08f);
            return true;
        }
    }

    // A nail embeds rather than falls: it sticks to whatever it struck and rides on it in
    // LateUpdate until that is gone or inactive.
    internal sealed class NailShot : Projectile
    {
        private Transform follow;
        private Vector3 local;
        private Quaternion rot;

        protected override void OnHitPlayer(PlayerHit h)
        {
            Hits.Damage(Owner, h, Damage, Velocity, Push, false);
            Pin(h.Part.transform, 2f);
        }

        protected override void OnHitWall(RaycastHit h)
        {
            Sounds.Play(Owner, Snd.Clink, 0.25f);
            // Pushed 0.1 further along its flight so the pinned nail sits inside the wall surface.
            transform.position += Velocity.normalized * 0.1f;     // standing in the wall, not splintering in it
            Pin(h.collider.transform, 3f);
        }

        /// <summary>
        /// Stores the hit point and rotation in the target's local space, so the nail keeps its
        /// place as the target moves; the nail is destroyed after the given seconds even if the
        /// target stays.
        /// </summary>
        private void Pin(Transform t, float seconds)
        {
            Stick();
            follow = t;
            // Stored in local space so that TransformPoint in LateUpdate rebuilds the world
            // position as the target moves.
            local = t.InverseTransformPoint(transform.position);
            rot = Quaternion.Inverse(t.rotation) * transform.rotation;
            Destroy(gameObject, seconds);
        }

        private void LateUpdate()
        {
            if (!Stuck) return;
            // A destroyed or disabled target takes the nail with it at once, rather than leaving
            // it hanging in the air.
            if (follow == null || !follow.gameObject.activeInHierarchy) { Destroy(gameObject); return; }
            Vector3 p = follow.TransformPoint(local);
            // Keeps the nail on the x = 0 plane even when the target's transform would carry it
            // off it.
            p.x = 0f;
            transform.position = p;
            transform.rotation = follow.rotation * rot;
        }
    }
}
