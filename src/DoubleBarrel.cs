/*
 * Builds only the definition of a two-barrel shotgun. The model has a grip, a stock, a receiver,
 * two 0.7-long cylinders at heights 0.09 and 0.015, a gray muzzle band and a fore-end. The
 * definition is based on the vanilla shotgun, with 8 ammo and a 0.55-second cooldown, and it names
 * DoubleBarrelBehaviour as the type that runs its attacks.
 */
namespace Arsenal
{
    using UnityEngine;
    using WeaponFramework;

    internal static class DoubleBarrel
    {
        public static WeaponDefinition Define()
        {
            var m = new WeaponModel { Grip = new Vector3(0f, -0.06f, -0.12f), Muzzle = new Vector3(0f, 0.06f, 0.82f) };
            m.Box(new Vector3(0f, -0.092f, -0.186f), new Vector3(0.08f, 0.28f, 0.12f), 20f);
            m.Box(new Vector3(0f, -0.06f, -0.37f), new Vector3(0.08f, 0.17f, 0.40f), -10f);
            m.Box(new Vector3(0f, 0.02f, -0.023f), new Vector3(0.09f, 0.14f, 0.405f));
            m.Cylinder(new Vector3(0f, 0.09f, 0.50f), 0.075f, 0.70f);
            m.Cylinder(new Vector3(0f, 0.015f, 0.50f), 0.075f, 0.70f);
            m.Box(new Vector3(0f, 0.05f, 0.83f), new Vector3(0.09f, 0.17f, 0.04f)).Paint("gray");
            m.Box(new Vector3(0f, -0.045f, 0.29f), new Vector3(0.08f, 0.07f, 0.30f));
            return new WeaponDefinition("arsenal.doublebarrel", "DOUBLE BARREL", VanillaWeapon.Shotgun)
            {
                Category = "shotguns",
                Description = "Block fires both barrels.",
                Rarity = 10, Ammo = 8, Cooldown = 0.55f,
                Model = m,
                Behaviour = typeof(DoubleBarrelBehaviour),
            };
        }
    }
}
