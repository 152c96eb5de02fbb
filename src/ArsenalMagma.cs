/*
 * Defines a thrown grenade on the vanilla bomb slot and its attack behaviour. Each attack fires
 * one bouncing bomb with its own ball-and-glow model. When the bomb's fuse callback runs, it deals
 * a blast at the bomb's position and places a row of three burning pools.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    internal static class MagmaGrenade
    {
        public static WeaponDefinition Define()
        {
            var m = new WeaponModel { Grip = new Vector3(0f, -0.05f, -0.1f), Muzzle = new Vector3(0f, 0.07f, 0.55f) };
            // A handle, a body and a drum, with a glowing strip on top.
            m.Box(new Vector3(0f, -0.141f, -0.098f), new Vector3(0.07f, 0.219f, 0.09f), 12f);
            m.Box(new Vector3(0f, 0.02f, 0.05f), new Vector3(0.1f, 0.15f, 0.48f), 0f);
            m.Cylinder(new Vector3(0f, 0.07f, 0.38f), 0.16f, 0.34f);
            m.Glow(new Vector3(0f, 0.12f, 0.02f), new Vector3(0.11f, 0.05f, 0.30f), new Color(1f, 0.4f, 0.05f), 2.4f);

            return new WeaponDefinition("arsenal.magmagrenade", "MAGMA GRENADE", VanillaWeapon.Bomb)
            {
                Category = "lava",
                Description = "Leaves a burning pool.",
                Stats = { { "DAMAGE", "UP TO 35 + BURNING POOL" } },
                Rarity = 3,
                Ammo = 3,
                Cooldown = 0.6f,
                Model = m,
                Behaviour = typeof(MagmaGrenadeBehaviour)
            };
        }
    }

    internal sealed class MagmaGrenadeBehaviour : WeaponBehaviour
    {
        public override bool OnAttack()
        {
            var model = new WeaponModel()
                .Ball(Vector3.zero, 0.26f)
                .Glow(Vector3.zero, new Vector3(0.2f, 0.2f, 0.2f), new Color(1f, 0.4f, 0.05f), 2.5f);

            // The aim is tilted up by 0.15, renormalized, then scaled to 19, so a level aim throws
            // in a slight upward arc.
            var bomb = Projectile.Fire<Bomb>(Owner, Muzzle, (Aim + Vector3.up * 0.15f).normalized * 19f,
                                             model, new Color(1f, 0.5f, 0.1f, 0.6f), 0.1f, 0.2f);
            bomb.Gravity = 1f;
            bomb.Radius = 0.15f;
            bomb.Life = 1.4f;
            bomb.FaceVelocity = false;
            bomb.Bounciness = 0.35f;
            bomb.ExplodeOnPlayer = true;
            bomb.OnFuse = b =>
            {
                // Position and owner come from the bomb passed in, not from the weapon, so the
                // pools appear wherever the bomb ended up.
                var place = b.transform.position;
                Blast.Game(place, b.Owner, 0.75f, 3.5f, 0.30f);
                // A small scatter of burning: enough to be dangerous without becoming floor.
                for (int i = -1; i <= 1; i++)
                {
                    // The loop runs i = -1, 0 and 1, placing the pools at z offsets -0.9, 0 and
                    // 0.9 from the blast point.
                    var burning = Deployable.Place<Burning>(b.Owner, place + new Vector3(0f, 0f, i * 0.9f));
                    burning.Life = 4.5f;
                    burning.ArmTime = 0f;
                    burning.TriggerRadius = 0.75f;
                    burning.TriggeredByOwner = true;
                    // With three pools per fuse, a cap of 12 per owner equals four grenades' worth
                    // of pools.
                    burning.MaxPerOwner = 12;
                }
            };

            Sounds.Play(Owner, Snd.StickyFire, 1f);
            return true;
        }
    }
}
