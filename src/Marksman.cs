/*
 * Defines a rifle whose accuracy and damage grow with how long block is held. An aim value rises
 * from 0 to 1 over 1.1 seconds while block is held and drains otherwise. Update drives that value,
 * slows the holder while aiming, and draws three lasers whose outer pair marks the current spread.
 * OnAttack fires the game's revolver shot inside that spread, sets its damage between 45 and 110
 * by aim, then resets aim to zero.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    internal static class Marksman
    {
        public const float AimTime = 1.1f;      // seconds to lock on
        public const float MaxSpread = 32f;     // degrees at the hip
        public const float HipDamage = 45f;
        public const float AimedDamage = 110f;
        public const float AimMove = 0.4f;
        public const float Range = 60f;

        public static WeaponDefinition Define()
        {
            var model = new WeaponModel { Grip = new Vector3(0f, -0.05f, -0.15f), Muzzle = new Vector3(0f, 0.03f, 1.32f) };
            model.Box(new Vector3(0f, -0.155f, -0.16f), new Vector3(0.07f, 0.22f, 0.09f), 12f);   // pistol grip, canted back
            model.Box(new Vector3(0f, -0.057f, -0.468f), new Vector3(0.07f, 0.17f, 0.504f), -6f);  // stock
            model.Box(new Vector3(0f, -0.130f, -0.62f), new Vector3(0.075f, 0.080f, 0.180f), -6f).Paint("gray");
            model.Box(new Vector3(0f, 0f, 0f), new Vector3(0.09f, 0.14f, 0.62f));                 // body
            model.Box(new Vector3(0f, -0.117f, 0.101f), new Vector3(0.06f, 0.137f, 0.10f), 10f, hidden: true); // foregrip
            model.Cylinder(new Vector3(0f, 0.03f, 0.75f), 0.055f, 0.95f);                         // long barrel
            model.Box(new Vector3(0f, 0.03f, 1.267f), new Vector3(0.08f, 0.08f, 0.107f), 0f).Paint("gray");
            model.Box(new Vector3(0f, 0.097f, -0.100f), new Vector3(0.04f, 0.077f, 0.04f));      // iron sights
            model.Box(new Vector3(0f, 0.097f, 0.12f), new Vector3(0.04f, 0.077f, 0.04f));
            model.Cylinder(new Vector3(0f, 0.16f, 0.01f), 0.09f, 0.46f).Paint("gray");           // scope
            model.Glow(new Vector3(0f, 0.16f, 0.24f), new Vector3(0.07f, 0.06f, 0.02f), new Color(1f, 0.3f, 0.25f), 1.6f);

            var def = new WeaponDefinition("arsenal.marksman", "MARKSMAN", VanillaWeapon.Revolver)
            {
                Category = "rifles", Description = "Hold block to aim. When the lasers meet, the shot kills.",
                Rarity = 4, Ammo = 4, Cooldown = 0.9f, Model = model, Behaviour = typeof(MarksmanBehaviour),
                // Its own lasers replace the game's laser sight.
                ConfigureModel = go =>
                {
                    // Switches off the game's laser sight when a child named LaserSight exists;
                    // Draw supplies the beams instead.
                    var gameSight = go.transform.Find("LaserSight");
                    if (gameSight != null) gameSight.gameObject.SetActive(false);
                },
            };
            def.Stats.Add("DAMAGE", "45 TO 110");
            def.Stats.Add("FIRE RATE", "AIM WITH BLOCK");
            return def;
        }
    }

    internal sealed class MarksmanBehaviour : WeaponBehaviour
    {
        /// <summary>
        /// Indices 0 and 2 are the spread edges and 1 is the centre beam. Line creates each on
        /// first use.
        /// </summary>
        private readonly LineRenderer[] lasers = new LineRenderer[3];
        private bool aiming, pinged;
        private float aim;      // 0 hip, 1 locked on

        private void Awake() => CountsAttackAsShot = false;

        public override void OnAltHeld(float seconds) => aiming = true;     // HOLD block
        public override void OnAltReleased(float heldFor) => aiming = false;

        public override void OnUnequip()
        {
            aiming = false;
            aim = 0f;
            pinged = false;
            Show(false);
            Slow(false);
        }

        /// <summary>
        /// Scales with the square of the remaining aim. At aim 0 the spread is 32 degrees, at 0.5
        /// it is 32 × 0.25 = 8, and at 1 it is 0.
        /// </summary>
        private float Spread => Marksman.MaxSpread * (1f - aim) * (1f - aim);   // tight near the centre, wild at the hip

        public override bool OnAttack()
        {
            var a = aim;
            // Only a full lock fires dead centre. MoveTowards in Update stops aim at exactly 1, so
            // holding block does reach it.
            bool perfect = a >= 1f;
            var dir = Quaternion.AngleAxis(perfect ? 0f : Random.Range(-Spread, Spread), Vector3.right) * Aim;
            // The rotation is about the x axis, and clearing x keeps the shot in the same y-z
            // plane as the lasers.
            dir.x = 0f;
            dir.Normalize();
            // The bullet is the game's own revolver shot, with our own damage.
            var pellet = GameShots.Fire(VanillaWeapon.Revolver, Owner, Muzzle, dir);
            // Damage is linear in aim: at 0.5 it is 45 + 0.5 × 65 = 77.5.
            float dmg = Mathf.Lerp(Marksman.HipDamage, Marksman.AimedDamage, a);
            // Every collision component on the shot gets the new damage, inactive ones included. A
            // null shot skips this step.
            if (pellet != null) foreach (var pc in pellet.GetComponentsInChildren<ProjectileCollision>(true)) pc.damage = dmg;
            Sounds.Play(Owner, VanillaWeapon.Revolver, SoundKind.Shoot, perfect ? 1f : 0.8f);
            Fx.Flash(Muzzle, perfect ? Color.white : new Color(1f, 0.8f, 0.5f), perfect ? 1.4f : 0.8f, 0.12f);
            Moves.PushTorso(Owner, -dir * Mathf.Lerp(2f, 5f, a));           // recoil, harder for an aimed shot
            Fx.Shake(dir * Mathf.Lerp(0.3f, 0.8f, a));
            // Each shot starts aiming over, so the next lock takes another full 1.1 seconds and
            // plays its ding again.
            aim = 0f;
            pinged = false;
            UseAmmo(1);
            return true;
        }

        private void Update()
        {
            if (!IsHeld) { Show(false); return; }
            // Aim rises from 0 to 1 in 1.1 seconds. On release it falls at 4 per second, so a full
            // lock is gone in 0.25 seconds.
            aim = aiming ? Mathf.MoveTowards(aim, 1f, Time.deltaTime / Marksman.AimTime)
                         : Mathf.MoveTowards(aim, 0f, Time.deltaTime * 4f);
            Slow(aiming);
            if (aim <= 0f) { Show(false); return; }
            if (aim >= 1f && !pinged)
            {
                pinged = true;
                Sounds.Play(Owner, Snd.ChargeDing, 0.7f);
                Fx.Flash(Muzzle, Players.ColorOf(Owner), 0.8f, 0.15f);
            }
            Draw();
        }

        private void Slow(bool on)
        {
            if (Fighting == null) return;
            // The weapon's own multiplier is the base, so turning slowing off restores it instead
            // of leaving the 0.4 factor applied.
            float basic = Weapon != null ? Weapon.movementMultiplier : 1f;
            Fighting.movementMultiplier = on ? basic * Marksman.AimMove : basic;
        }

        private void Draw()
        {
            // Beams start at a fixed x of -0.05, while the raycast below measures from the true
            // muzzle.
            var muzzle = Muzzle; muzzle.x = -0.05f;
            var colour = Players.ColorOf(Owner);
            bool locked = aim >= 1f;
            float spread = Spread;
            for (int i = 0; i < 3; i++)
            {
                var l = Line(i);
                bool edge = i != 1;
                l.enabled = !(locked && edge); // locked on: one beam, dead centre
                if (!l.enabled) continue;
                var dir = Quaternion.AngleAxis(edge ? (i == 0 ? -spread : spread) : 0f, Vector3.right) * Aim;
                dir.x = 0f; dir.Normalize();
                float len = Marksman.Range;
                // Each beam stops at the first non-trigger hit within 60, ignoring the single
                // layer numbered playerID + 8.
                if (Physics.Raycast(Muzzle, dir, out var hit, Marksman.Range, ~(1 << (Owner.playerID + 8)), QueryTriggerInteraction.Ignore)) len = hit.distance;
                l.SetPosition(0, muzzle);
                l.SetPosition(1, muzzle + dir * len);
                var c = colour; c.a = locked ? 0.95f : Mathf.Lerp(0.25f, 0.6f, aim);
                l.startColor = c;
                c.a *= 0.4f; l.endColor = c;
                l.startWidth = locked ? 0.06f : 0.03f;
                l.endWidth = l.startWidth * 0.6f;
            }
        }

        /// <summary>
        /// Created once per index and parented to the weapon, so the beams go away with it.
        /// </summary>
        private LineRenderer Line(int i)
        {
            if (lasers[i] != null) return lasers[i];
            var go = new GameObject("Marksman laser " + i);
            go.transform.SetParent(transform, false);
            var l = go.AddComponent<LineRenderer>();
            l.useWorldSpace = true;
            l.positionCount = 2;
            l.sharedMaterial = Fx.Glow(1f);
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.receiveShadows = false;
            lasers[i] = l;
            return l;
        }

        private void Show(bool on)
        {
            foreach (var l in lasers) if (l != null) l.enabled = on;
        }
    }
}
