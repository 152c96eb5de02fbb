/*
 * Defines a staff weapon on the vanilla rocket launcher and a behaviour that drops three meteors
 * in a line ahead of the owner. For each meteor, OnAttack snaps a spot to the ground, lowers its
 * fall height under any wall overhead, and fires a bomb from above and behind that spot straight
 * at it. Each bomb's fuse callback applies a blast, sparks and a burning patch where it lands. The
 * Fire color ties the staff's fireball to the meteors and their effects.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    internal static class MeteorStaff
    {
        public static readonly Color Fire = new Color(1f, 0.45f, 0.1f);

        public static WeaponDefinition Define()
        {
            // A staff with two prongs holding a glowing fireball.
            var m = new WeaponModel { Grip = new Vector3(0f, 0f, -0.2f), Muzzle = new Vector3(0f, 0f, 1.25f) };
            m.Box(new Vector3(0f, 0f, 0.45f), new Vector3(0.05f, 0.05f, 1.55f), 0f);
            // The two prongs, tilted -30 and +30 degrees, sit just above and below the shaft near
            // z 1.215, framing the fireball at 1.30.
            m.Box(new Vector3( 0f,  0.052f, 1.216f), new Vector3(0.04f, 0.246f, 0.04f), -30f);
            m.Box(new Vector3( 0f, -0.055f, 1.214f), new Vector3(0.04f, 0.237f, 0.04f),  30f);
            m.Ball(new Vector3(0f, 0f, 1.30f), 0.2f, Fire, false);
            m.Glow(new Vector3(0f, 0f, 1.30f), new Vector3(0.12f, 0.12f, 0.12f), new Color(1f, 0.8f, 0.3f), 3f);

            return new WeaponDefinition("arsenal.meteorstaff", "METEOR STAFF", VanillaWeapon.RocketLauncher)
            {
                Category = "godlike",
                Description = "Three meteors along your aim.",
                Stats = { { "DAMAGE", "UP TO 55 X3" } },
                Rarity = 1,
                Ammo = 2,
                Cooldown = 1.4f,
                Configure = Hold.Lighter,
                Model = m,
                Behaviour = typeof(MeteorStaffBehaviour)
            };
        }
    }

    internal sealed class MeteorStaffBehaviour : WeaponBehaviour
    {
        public override bool OnAttack()
        {
            // Only the sign of the aim's z matters, so vertical aim is ignored and the meteors are
            // laid along z, forward or back.
            float dir = Aim.z >= 0f ? 1f : -1f;
            var origin = Players.Center(Owner);

            for (int i = 0; i < 3; i++)
            {
                // The spots fall 4, 7.5 and 11 units out from the owner's center.
                var spot = origin + new Vector3(0f, 0f, dir * (4f + i * 3.5f));
                // Probes down 12 units from 2 above the spot; if no ground is found, the spot
                // stays at the owner's center height.
                if (Deployable.Ground(spot + Vector3.up * 2f, 12f, out var floor)) spot = floor.point;

                // It falls from its own height: low when there's nowhere to go.
                float height = 20f + i * 2.5f;
                // Casts upward from half a unit above the spot; each wall hit lowers the height to
                // one unit under that wall, and other colliders are ignored.
                foreach (var hit in Physics.RaycastAll(spot + Vector3.up * 0.5f, Vector3.up, height, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (Moves.IsWall(hit.collider)) height = Mathf.Min(height, hit.distance - 1f);
                }
                // Unobstructed, the third meteor starts 25 up and 7.5 back toward the owner. A
                // wall hit at distance 3 gives height 2, floored to 4 up and 2 back.
                var drop = spot + new Vector3(0f, Mathf.Max(4f, height), -dir * Mathf.Max(2f, height * 0.3f));

                var model = new WeaponModel()
                    .Ball(Vector3.zero, 0.7f)
                    .Glow(Vector3.zero, new Vector3(0.5f, 0.5f, 0.5f), MeteorStaff.Fire, 2.5f);

                // Aimed straight at the spot at speed 30, so the low gravity bends the path only a
                // little.
                var bomb = Projectile.Fire<Bomb>(Owner, drop, (spot - drop).normalized * 30f, model, MeteorStaff.Fire, 0.6f, 0.35f);
                bomb.Radius = 0.35f;
                bomb.Life = 3f;
                bomb.Gravity = 0.3f;
                bomb.Damage = 0f;           // the blast, not the hull
                bomb.ExplodeOnContact = true;
                bomb.WhistleWhenFalling = true;
                // OwnerGrace 99 far exceeds the bomb's 3-second Life.
                bomb.OwnerGrace = 99f;
                // The callback reads only b, not i or spot, so each bomb acts on its own landing
                // position.
                bomb.OnFuse = b =>
                {
                    Blast.Game(b.transform.position, b.Owner, 1f, 5.5f, 0.5f);
                    RareFx.Sparks(b.transform.position, MeteorStaff.Fire, 8, 2.2f, 0.35f, Vector3.up * 0.5f);
                    var burning = Deployable.Place<Burning>(b.Owner, b.transform.position);
                    burning.Life = 3f;
                    burning.ArmTime = 0f;
                    burning.TriggerRadius = 0.9f;
                    burning.TriggeredByOwner = true;
                    burning.MaxPerOwner = 12;
                };
            }

            Fx.Flash(Muzzle, MeteorStaff.Fire, 1.4f, 0.2f);
            Sounds.Play(Owner, Snd.Hum, 1f);
            return true;
        }
    }
}
