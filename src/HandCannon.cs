/*
 * Defines a revolver-based pistol with four rounds, a 0.55 s cooldown and heavy recoil, whose
 * projectile is a renamed copy of the revolver projectile with higher damage, force and speed.
 * After each shot the behaviour shoves the owner opposite the aim, so a downward aim throws them
 * upward.
 */
using UnityEngine;
using WeaponFramework;

// ----------------------------------------------------------------------
//  HAND CANNON — a monster recoil that lets you rocket-jump: shoot the
//  floor, fly up.
// ----------------------------------------------------------------------
namespace Arsenal {
  internal static class HandCannon {
    public static WeaponDefinition Define() {
      WeaponModel model = new WeaponModel {
        Grip = new Vector3(0f, -0.06f, -0.06f),
        Muzzle = new Vector3(0f, 0.08f, 0.66f)
      };
      model.Box(new Vector3(0f, -0.147f, -0.093f), new Vector3(0.08f, 0.289f, 0.11f), 16f);
      model.Box(new Vector3(0f, 0.04f, -0.02f), new Vector3(0.1f, 0.15f, 0.26f));
      model.Disc(new Vector3(0f, 0.06f, 0.12f), 0.24f, 0.12f).Paint("gray");
      model.Cylinder(new Vector3(0f, 0.08f, 0.44f), 0.13f, 0.5f);
      model.Box(new Vector3(0f, 0.08f, 0.68f), new Vector3(0.1f, 0.17f, 0.05f));
      model.Box(new Vector3(0f, 0.15f, 0.48f), new Vector3(0.05f, 0.04f, 0.4f));
      model.Box(new Vector3(0f, 0.109f, -0.143f), new Vector3(0.05f, 0.087f, 0.06f), -30f);

      WeaponDefinition def = new WeaponDefinition("arsenal.handcannon", "HAND CANNON", VanillaWeapon.Revolver);
      def.Category = "pistols";
      def.Description = "Huge kick: shoot the floor to fly.";
      def.Rarity = 8;
      def.Ammo = 4;
      def.Cooldown = 0.55f;
      def.Model = model;
      def.Behaviour = typeof(HandCannonBehaviour);
      def.ShootSounds = new[] { Snd.Cannon };
      def.Configure = w => {
        w.recoil = 260f;
        w.torsoRecoil = 120f;
        w.projectile = GameShots.Copy(
          VanillaWeapon.RevolverProjectile,
          "arsenal.handcannon",
          (pc, rc) => {
            pc.damage = 85f;
            pc.force = 16000f;
            // The speed is set only when the copy supplies the second component.
            if (rc != null) rc.speed = 170f;
          });
      };
      return def;
    }
  }

  internal sealed class HandCannonBehaviour : WeaponBehaviour {
    public override void AfterAttack() {
      Vector3 dir = Aim;
      // This push of 9 against the aim comes on top of the recoil and torsoRecoil settings; aimed
      // at the floor, it becomes a lift.
      Moves.Push(Owner, -dir * 9f);
      Fx.Flash(Muzzle, new Color(1f, 0.8f, 0.4f), 1.4f, 0.12f);
      Blast.Ring(Muzzle, 0.9f, new Color(1f, 0.85f, 0.5f), 0.18f);
      Fx.Shake(dir * 0.9f);
    }
  }
}
