/*
 * Holds the grappling hook's tuning constants, a stand-alone claw model and the weapon definition
 * on the vanilla toss slot. Define builds the handheld model and names GrapplingHookBehaviour as
 * the behaviour. Speed, Range, ReelSpeed and Tug, as well as Claw, are public so code outside this
 * class can use them.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // A hook on a line. Hold to swing on the line and reel, tap to tug once.
    internal static class GrapplingHook
    {
        public const float Speed = 75f;
        public const float Range = 26f;
        public const float ReelSpeed = 13f;
        public const float Tug = 15f;

        // The claw shown hooked into the ground.
        public static WeaponModel Claw()
        {
            // Each call appends a part and returns the model, so the chain builds the claw in one
            // expression. The gray prongs at 0, -50 and +50 degrees fan out from the shaft's front
            // end near z 0.02.
            return new WeaponModel()
                .Box(new Vector3(0f, 0f, -0.08f), new Vector3(0.05f, 0.05f, 0.20f), 0f)
                .Box(new Vector3(0f, 0.049f, 0.051f), new Vector3(0.045f, 0.045f, 0.188f), -50f).Paint("gray")
                .Box(new Vector3(0f, -0.049f, 0.051f), new Vector3(0.045f, 0.045f, 0.188f), 50f).Paint("gray")
                .Box(new Vector3(0f, 0f, 0.044f), new Vector3(0.045f, 0.045f, 0.193f), 0f).Paint("gray");
        }

        public static WeaponDefinition Define()
        {
            var model = new WeaponModel { Grip = new Vector3(0f, -0.05f, -0.05f), Muzzle = new Vector3(0f, 0.06f, 0.5f) };

            // Handle underneath, body, and the reel drum.
            model.Box(new Vector3(0f, -0.122f, -0.056f), new Vector3(0.07f, 0.227f, 0.09f), 14f);
            model.Box(new Vector3(0f, 0.03f, 0.10f), new Vector3(0.09f, 0.13f, 0.40f), 0f);
            model.Disc(new Vector3(0f, 0f, -0.02f), 0.20f, 0.11f);
            // The gray disc shares the drum's center but is smaller in its first size (0.1 vs
            // 0.20) and larger in its second (0.12 vs 0.11), so it stands out from the drum's
            // faces.
            model.Disc(new Vector3(0f, 0f, -0.02f), 0.1f, 0.12f).Paint("gray");

            // The claw head out front.
            model.Box(new Vector3(0f, 0.115f, 0.456f), new Vector3(0.045f, 0.045f, 0.152f), -50f).Paint("gray");
            model.Box(new Vector3(0f, 0.005f, 0.456f), new Vector3(0.045f, 0.045f, 0.152f), 50f).Paint("gray");
            model.Box(new Vector3(0f, 0.06f, 0.38f), new Vector3(0.05f, 0.05f, 0.2f), 0f);

            return new WeaponDefinition("arsenal.grapplinghook", "GRAPPLING HOOK", VanillaWeapon.Toss)
            {
                Category = "gadgets",
                Description = "Hold to swing and reel in, tap to tug. Pulls players to you.",
                Stats = { { "DAMAGE", "NONE" } },
                Rarity = 6,
                Ammo = 8,
                Cooldown = 0.35f,
                Model = model,
                Behaviour = typeof(GrapplingHookBehaviour)
            };
        }
    }
}
