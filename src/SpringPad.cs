/*
 * Builds the spring pad. Pad() is the model for a placed pad, Define builds the held model and the
 * weapon definition, and SpringPadBehaviour places a Spring with a fresh Pad() on each attack.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // A launch pad. Set it down, walk on it, leave the floor.
    internal static class SpringPad
    {
        /// <summary>
        /// spring and top are the names Spring.Placed looks up under Look. Their y of 0.14 and 0.24
        /// and the coil's height of 0.12 are the rest values Spring.Tick returns to, so change both
        /// places together.
        /// </summary>
        public static WeaponModel Pad()
        {
            return new WeaponModel()
                .Box(new Vector3(0f, 0.04f, 0f), new Vector3(0.14f, 0.08f, 0.8f), shadow: true)   // baseplate
                .Box(new Vector3(0f, 0.14f, 0f), new Vector3(0.1f, 0.12f, 0.12f), shadow: true).Paint("gray")
                .Named("spring")                                                                   // coils — squash to bounce
                .Box(new Vector3(0f, 0.24f, 0f), new Vector3(0.14f, 0.06f, 0.8f), shadow: true,
                    color: new Color(0.25f, 0.85f, 0.4f)).Named("top");                            // the trigger plate
        }

        public static WeaponDefinition Define()
        {
            WeaponModel m = new WeaponModel
            {
                Grip = new Vector3(0f, -0.06f, -0.05f),
                Muzzle = new Vector3(0f, 0.04f, 0.4f)
            };
            // held flat toward you so what you carry reads as the pad you'll drop
            m.Box(new Vector3(0f, -0.13f, -0.05f), new Vector3(0.06f, 0.20f, 0.08f), shadow: true);
            m.Box(new Vector3(0f, 0.00f, 0.12f), new Vector3(0.14f, 0.08f, 0.6f), shadow: true);
            m.Box(new Vector3(0f, 0.09f, 0.12f), new Vector3(0.10f, 0.124f, 0.10f), shadow: true).Paint("gray");
            m.Box(new Vector3(0f, 0.17f, 0.12f), new Vector3(0.14f, 0.06f, 0.6f), shadow: true,
                color: new Color(0.25f, 0.85f, 0.4f));
            var r = new WeaponDefinition("arsenal.springpad", "SPRING PAD", VanillaWeapon.Shotgun)
            {
                Category = "gadgets",
                Description = "Launch pads that fling anyone, you too.",
                Rarity = 5,
                Ammo = 3,
                Cooldown = 0.5f,
                Model = m,
                Behaviour = typeof(SpringPadBehaviour)
            };
            r.Stats.Add("DAMAGE", "");
            return r;
        }
    }

    internal sealed class SpringPadBehaviour : WeaponBehaviour
    {
        public override bool OnAttack()
        {
            // The pad goes 1.3 along z from the owner, on the side Aim.z faces; an Aim.z of
            // exactly 0 counts as positive.
            Vector3 spot = Players.Center(Owner) + new Vector3(0f, 0f, Aim.z >= 0f ? 1.3f : -1.3f);
            var pad = Deployable.Place<Spring>(Owner, spot, SpringPad.Pad(), offset: new Vector3(0f, 0.08f, 0.32f));
            pad.ArmTime = 0.4f;
            pad.Life = 25f;
            pad.TriggerRadius = 0.7f;
            // TriggeredByOwner lets the placer bounce on their own pad. The limit is three pads
            // per owner, each arming after 0.4 s and lasting 25 s.
            pad.TriggeredByOwner = true;
            pad.MaxPerOwner = 3;
            Sounds.Play(Owner, Snd.Deploy, 0.8f);
            return true;
        }
    }
}
