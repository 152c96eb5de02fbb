using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // A small pearl you throw; where it lands, you teleport.
    internal static class WarpPearl
    {
        public const string Id = "arsenal.warppearl";
        public const string Picture = "warp_pearl";
        public const float Speed = 21f;
        public const float Lift = 4f;
        public const float Gravity = 1f;

        // The count a combatant's next pearl equips with.
        public static readonly Dictionary<Fighting, int> Incoming = new Dictionary<Fighting, int>();
        public static Controller LeavingHolder;
        public static int Leaving = -1;

        const string ShellPart = "pearl shell", RimPart = "pearl rim", CorePart = "pearl core", MatSuffix = " mat";

        public static readonly Color Shell = new Color(0.04f, 0.22f, 0.2f);
        public static readonly Color Core = new Color(0.35f, 1f, 0.85f);
        public static readonly Color Warp = new Color(0.75f, 0.35f, 1f);
        public static readonly Color Rim = new Color(0.3f, 0.9f, 0.78f);

        public static WeaponModel Look(float size = 1f) => Pearl(new WeaponModel(), Vector3.zero, size);

        // The mesh, with each part named, plus a tiny glow part per glowing part
        // whose material Glowify hands over to it.
        static WeaponModel Pearl(WeaponModel m, Vector3 centre, float size)
        {
            // Tiny placeholders exist only to carry the glow material for their twin, found by
            // name.
            m.Glow(centre, Vector3.one * 0.01f, Rim, 1.4f).Named(RimPart + MatSuffix);
            m.Glow(centre, Vector3.one * 0.01f, Core, 2.6f).Named(CorePart + MatSuffix);
            m.Ball(centre, 0.22f * size, Shell).Named(ShellPart);
            // Created without the default glow flag; Glowify later moves the twin's material onto
            // it.
            m.Ball(centre + new Vector3(0.05f, 0f, 0f) * size, 0.25f * size, Rim, false).Named(RimPart);
            m.Ball(centre + new Vector3(-0.085f, 0.03f, -0.03f) * size, 0.075f * size, Core, false).Named(CorePart);
            return m;
        }

        // Gives each part the glow material of its " mat" twin, then moves the rim
        // and core under a pivot whose rotation is held fixed.
        static void Glowify(Transform t)
        {
            var mats = new Dictionary<string, Material>();
            var renderers = t.GetComponentsInChildren<MeshRenderer>(true);
            foreach (var r in renderers)
                if (r.name.EndsWith(MatSuffix)) mats[r.name.Substring(0, r.name.Length - MatSuffix.Length)] = r.sharedMaterial;

            Transform shell = null, rim = null, core = null;
            foreach (var r in renderers)
            {
                if (mats.TryGetValue(r.name, out var m) && m != null) r.sharedMaterial = m;
                if (r.name == ShellPart) shell = r.transform;
                else if (r.name == RimPart) rim = r.transform;
                else if (r.name == CorePart) core = r.transform;
            }

            // Leaves the model as it is if any named part is absent.
            if (shell == null || rim == null || core == null) return;

            var pivot = new GameObject("pearl face").transform;
            pivot.SetParent(shell.parent, false);
            pivot.localPosition = shell.localPosition;
            foreach (var part in new[] { rim, core })
            {
                var offset = part.localPosition - shell.localPosition;
                part.SetParent(pivot, false);
                part.localPosition = offset;
                // Rotation is reset because the pivot holds world orientation from now on.
                part.localRotation = Quaternion.identity;
            }

            // Called once immediately so the first rendered frame is already aligned.
            pivot.gameObject.AddComponent<PearlFace>().LateUpdate();
        }

        // Lights the model and, if the sprite is available, hides the mesh behind
        // a billboard of the given height centred on [at].
        public static void Dress(Transform t, float height, Vector3 at)
        {
            // Lit first, so a model with no sprite still shines.
            Glowify(t);

            var sprite = Private.Sprite(WarpPearl.Picture);
            // With no sprite the lit mesh stays visible.
            if (sprite == null) return;

            // Hidden rather than destroyed.
            foreach (var r in t.GetComponentsInChildren<MeshRenderer>(true)) r.enabled = false;

            // The billboard is drawn 30% taller than the requested height.
            Private.Billboard(t, sprite, height * 1.3f, at);
        }

        // A fresh stack holds 3 to 7 pearls.
        public static int Roll() => Random.Range(3, 8);

        public static WeaponDefinition Define()
        {
            var model = new WeaponModel { Grip = new Vector3(0f, -0.06f, 0f), Muzzle = new Vector3(0f, 0.06f, 0.12f) };
            Pearl(model, new Vector3(0f, 0.06f, 0.04f), 1f);

            var def = new WeaponDefinition(Id, Private.Name("warppearl", "WARP PEARL"), VanillaWeapon.SmallShotgun)
            {
                Category = "arsenal.consumables",
                Description = "Throw it to teleport where it lands. A dropped stack keeps its count.",
                Rarity = 5,
                Ammo = 5,
                Cooldown = 0.45f,
                Model = model,
                Behaviour = typeof(WarpPearlBehaviour),
                DrawSounds = new[] { Snd.Grab }
            };
            def.Stats.Add("DAMAGE", "");
            def.Stats.Add("AMMO", "3 TO 7");
            def.Stats.Add("RECOIL", "");
            def.ConfigureModel = go => Dress(go.transform, 0.3f, new Vector3(0f, 0.06f, 0.04f));
            def.ConfigurePickup = p =>
            {
                Dress(p.transform, 0.45f, Vector3.zero);
                p.AddComponent<WarpPearlStack>();
            };
            return def;
        }

        // Diagnostic only; set ARSENAL_BENCH=1.
        internal static readonly bool BenchLog =
            System.Environment.GetEnvironmentVariable("ARSENAL_BENCH") == "1";

        // Holds the glow parts at a fixed world rotation whatever the holder does.
        internal sealed class PearlFace : MonoBehaviour
        {
            public void LateUpdate()
            {
                transform.rotation = Quaternion.identity;
            }
        }
    }

    internal sealed class WarpPearlBehaviour : WeaponBehaviour
    {
        static readonly AccessTools.FieldRef<Fighting, int> BulletsLeft =
            AccessTools.FieldRefAccess<Fighting, int>("bulletsLeft");

        /// <summary>
        /// Throwing does not count as a gun shot.
        /// </summary>
        void Awake() => CountsAttackAsShot = false;

        public override void OnEquip()
        {
            var holder = Fighting;
            if (holder == null) return;

            // A missing or non-positive count gets a fresh random stack.
            if (!WarpPearl.Incoming.TryGetValue(holder, out int n) || n <= 0)
                n = WarpPearl.Roll();
            // Removed so the count is used only once.
            WarpPearl.Incoming.Remove(holder);

            // Writes the game's private ammo field directly, replacing the definition's Ammo.
            BulletsLeft(holder) = n;
        }

        public int Left => Fighting != null ? BulletsLeft(Fighting) : 0;

        // Throws outside of an attack and then drops the weapon.
        public void ThrowLast()
        {
            Throw();
            var holder = Fighting;
            // Unequips after the final throw; no ammo is used on this path.
            if (holder != null) holder.Dissarm();
        }

        public override bool OnAttack()
        {
            Throw();
            UseAmmo(1);
            return true;
        }

        void Throw()
        {
            var velocity = Aim * WarpPearl.Speed + Vector3.up * WarpPearl.Lift;
            var shot = Projectile.Fire<PearlShot>(Owner, Muzzle, velocity, WarpPearl.Look(), WarpPearl.Warp, 0.07f, 0.3f);
            shot.Gravity = WarpPearl.Gravity;
            shot.Life = 5f;
            shot.Damage = 0f;
            shot.Blockable = false;

            // Dressed once the shot has been spawned with its model.
            WarpPearl.Dress(shot.transform, 0.3f, Vector3.zero);

            Sounds.Play(Owner, Private.Sound("warp_pearl_throw", Snd.Toss), 0.9f);
        }
    }

}
