/*
 * Defines three more weapons, each through a static Define that builds a block model and a
 * WeaponDefinition based on a vanilla gun. The burst pistol and lever-action tune the vanilla
 * weapon in a Configure callback and give it a copied projectile with new damage and force. The
 * lever-action also gets a behaviour that animates a named lever part after each shot, using a
 * constant it shares with the model so the resting pose matches. The scatter shotgun replaces the
 * attack with a behaviour that fires copied shotgun shots fanned around the aim.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    internal static class BurstPistol
    {
        public static WeaponDefinition Define()
        {
            // Vanilla Handgun that fires three rounds per trigger pull with short pauses.
            var m = new WeaponModel { Grip = new Vector3(0f, -0.05f, -0.05f), Muzzle = new Vector3(0f, 0.07f, 0.4f) };
            m.Box(new Vector3(0f, -0.14f, -0.06f), new Vector3(0.075f, 0.2f, 0.09f), 14f, null);   // Grip
            m.Box(new Vector3(0f, 0.05f, 0.1f), new Vector3(0.09f, 0.11f, 0.48f));                // Frame
            m.Box(new Vector3(0f, -0.03f, 0.065f), new Vector3(0.08f, 0.07f, 0.269f));            // Underbarrel
            m.Box(new Vector3(0f, -0.2f, -0.08f), new Vector3(0.07f, 0.12f, 0.08f), 14f, null).Paint("gray"); // Magwell
            m.Box(new Vector3(0f, 0.05f, 0.36f), new Vector3(0.07f, 0.09f, 0.06f), 0f, null).Paint("gray");    // Sight

            return new WeaponDefinition("arsenal.burstpistol", "BURST PISTOL", VanillaWeapon.Handgun)
            {
                Category = "pistols",
                Description = "Three-round bursts.",
                Rarity = 14,
                Ammo = 18,
                Model = m,
                Configure = w =>
                {
                    w.shootAllBullets = true;
                    w.shotsBeforeReload = 3;
                    w.reloadTime = 0.32f;
                    w.cd = 0.055f;
                    // The copy gets this weapon's own id, and the callback overrides damage and
                    // force; the second callback argument goes unused here.
                    w.projectile = GameShots.Copy(VanillaWeapon.Handgun, "arsenal.burstpistol", (pc, r) =>
                    {
                        pc.damage = 19f;
                        pc.force = 3800f;
                    });
                }
            };
        }
    }

    internal static class LeverAction
    {
        /// <summary>
        /// Resting height of the lever, used both when the model places it and when the animation
        /// returns it.
        /// </summary>
        public const float LeverY = -0.075f;

        public static WeaponDefinition Define()
        {
            var m = new WeaponModel { Grip = new Vector3(0f, -0.05f, -0.15f), Muzzle = new Vector3(0f, 0.06f, 1f) };
            m.Box(new Vector3(0f, -0.06f, -0.48f), new Vector3(0.07f, 0.15f, 0.42f), -8f, null);      // Grip
            m.Box(new Vector3(0f, 0.01f, -0.142f), new Vector3(0.09f, 0.13f, 0.364f));                 // Receiver
            m.Cylinder(new Vector3(0f, 0.06f, 0.48f), 0.06f, 1.02f);                                    // Barrel
            m.Cylinder(new Vector3(0f, -0.01f, 0.36f), 0.05f, 0.75f, 0f, null).Paint("gray");          // Magazine tube
            // The name lets LeverActionBehaviour find this part with transform.Find.
            m.Box(new Vector3(0f, LeverY, -0.12f), new Vector3(0.05f, 0.05f, 0.22f), 0f, null, true).Named("lever"); // Lever

            return new WeaponDefinition("arsenal.leveraction", "LEVER-ACTION", VanillaWeapon.Rifle)
            {
                Category = "rifles",
                Description = "Slow, heavy shots.",
                Rarity = 12,
                Ammo = 6,
                Cooldown = 0.6f,
                Model = m,
                Behaviour = typeof(LeverActionBehaviour),
                Configure = w =>
                {
                    w.recoil = 90f;
                    w.projectile = GameShots.Copy(VanillaWeapon.Rifle, "arsenal.leveraction", (pc, r) =>
                    {
                        pc.damage = 58f;
                        pc.force = 9000f;
                        // r can be null, so speed is set only when one is supplied.
                        if (r != null) r.speed = 140f;
                    });
                }
            };
        }
    }

    internal sealed class LeverActionBehaviour : WeaponBehaviour
    {
        private Transform lever;
        private bool clacked;
        /// <summary>
        /// -1 means no cycle is pending; AfterAttack sets a future start time.
        /// </summary>
        private float cycleAt = -1f;

        public override void OnEquip()
        {
            // If no child is named lever, the field stays null and Update does nothing.
            lever = transform.Find("lever");
        }

        public override void AfterAttack()
        {
            // The lever starts working shortly after the shot.
            cycleAt = Time.time + 0.12f;
            // Every shot restarts the cycle, even if the lever is still mid-swing.
            clacked = false;
            Fx.Shake(Aim * 0.45f);
        }

        private void Update()
        {
            if (lever == null || cycleAt < 0f) return;
            // The cycle lasts 0.38 seconds from cycleAt; t stays negative during the 0.12-second
            // wait after the shot.
            float t = (Time.time - cycleAt) / 0.38f;
            if (t < 0f) return;
            // The lever sound plays once, on the first frame of the running cycle.
            if (!clacked)
            {
                clacked = true;
                Sounds.Play(Owner, Snd.Lever, 0.8f);
            }
            if (t >= 1f)
            {
                // Finishing snaps the lever back to its model pose and marks the cycle idle.
                cycleAt = -1f;
                lever.localRotation = Quaternion.identity;
                lever.localPosition = new Vector3(0f, LeverAction.LeverY, -0.12f);
                return;
            }
            // sin(t·π) rises from 0 to 1 at mid-cycle and falls back, so 0.31 seconds after the
            // shot (t = 0.5) the lever is at its full 55 degrees and 0.08 lower.
            float swing = Mathf.Sin(t * Mathf.PI);
            lever.localRotation = Quaternion.Euler(swing * 55f, 0f, 0f);
            lever.localPosition = new Vector3(0f, LeverAction.LeverY - swing * 0.08f, -0.12f);
        }
    }


    internal static class ScatterBouncer
    {
        /// <summary>
        /// Must be at least two, because the spread divides by Pellets minus one; the 16 X5 stat
        /// text assumes five.
        /// </summary>
        public const int Pellets = 5;

        public static WeaponDefinition Define()
        {
            var glow = new Color(0.3f, 0.75f, 1f);
            var m = new WeaponModel { Grip = new Vector3(0f, -0.06f, -0.12f), Muzzle = new Vector3(0f, 0.06f, 0.72f) };
            m.Box(new Vector3(0f, -0.098f, -0.17f), new Vector3(0.08f, 0.267f, 0.11f), 18f, null);     // Grip
            m.Box(new Vector3(0f, -0.05f, -0.34f), new Vector3(0.08f, 0.16f, 0.4f), -8f, null);        // Stock
            m.Box(new Vector3(0f, 0.03f, -0.01f), new Vector3(0.1f, 0.15f, 0.401f), 0f, null);         // Action
            m.Cylinder(new Vector3(0f, 0.06f, 0.46f), 0.13f, 0.56f, 0f, null, true);                    // Barrel
            m.Disc(new Vector3(0f, 0.06f, 0.73f), 0.2f, 0.05f, glow, true); // Muzzle ring
            m.Glow(new Vector3(0f, 0.115f, 0.05f), new Vector3(0.1f, 0.03f, 0.2f), glow, 1.6f); // Rib
            return new WeaponDefinition("arsenal.scatterbouncer", "SCATTER BOUNCER", VanillaWeapon.Shotgun)
            {
                Category = "shotguns",
                Description = "Five bouncing rounds at once.",
                Stats = { { "DAMAGE", "16 X5, BOUNCING" } },
                Rarity = 5,
                Ammo = 6,
                Cooldown = 0.7f,
                Model = m,
                Behaviour = typeof(ScatterBouncerBehaviour)
            };
        }
    }

    internal sealed class ScatterBouncerBehaviour : WeaponBehaviour
    {
        public override bool OnAttack()
        {
            // A fresh copy of the shotgun shot, with damage 16 and force 2500, is made on every
            // attack.
            var proto = GameShots.Copy(VanillaWeapon.Shotgun, "arsenal.scatterbouncer", (pc, r) =>
            {
                pc.damage = 16f;
                pc.force = 2500f;
            });
            var dir = Aim;
            for (int i = 0; i < ScatterBouncer.Pellets; i++)
            {
                // Angles spread evenly from -14 to 14 degrees (for five pellets: -14, -7, 0, 7,
                // 14), and each is jittered by up to 3 degrees.
                float yaw = Mathf.Lerp(-14f, 14f, i / (float)(ScatterBouncer.Pellets - 1))
                    + UnityEngine.Random.Range(-3f, 3f);
                // Rotation is about the world x axis, so the fan spreads within the y-z plane.
                GameShots.Fire(proto, Owner, Muzzle,
                    Quaternion.AngleAxis(yaw, Vector3.right) * dir);
            }
            PlayShootSound();
            // Recoil push, flash and shake happen once for the whole volley.
            Moves.Push(Owner, -dir * 6f);
            Fx.Flash(Muzzle, new Color(0.5f, 0.85f, 1f), 1f, 0.1f);
            Fx.Shake(dir * 0.6f);
            return true;
        }
    }
}
