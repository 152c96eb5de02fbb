/*
 * Defines a minigun-based heavy weapon whose behaviour spins three barrels up to speed and then
 * fires vanilla laser-rifle shots on a fixed timer. Define builds the model and names the barrels
 * barrelA to barrelC, and the behaviour looks them up by those names on equip. The attack hooks
 * only set a held flag and start or stop the whine. Update does the work each frame: it ramps the
 * spin value, turns the barrels and, once spin reaches 1, fires one shot per Rate seconds at a
 * cost of one ammo each.
 */
using UnityEngine;
using WeaponFramework;

// ----------------------------------------------------------------------
//  GATLING LASER — spins up, then a hail of cheap hot lasers.
// ----------------------------------------------------------------------
namespace Arsenal {
  internal static class GatlingLaser {
    public static readonly Color Red = new Color(1f, 0.25f, 0.2f);
    /// <summary>
    /// Seconds from rest to full spin: Update moves spin by deltaTime / SpinUp each frame, so going
    /// from 0 to 1 takes 0.55 s.
    /// </summary>
    public const float SpinUp = 0.55f;
    /// <summary>
    /// Seconds between shots at full spin; 1 / 0.065 is about 15.4 shots a second, which the stats
    /// show as 15 / S.
    /// </summary>
    public const float Rate = 0.065f;

    public static WeaponDefinition Define() {
      WeaponModel model = new WeaponModel {
        Grip = new Vector3(0f, -0.08f, -0.1f),
        Muzzle = new Vector3(0f, 0.04f, 1.0f)
      };
      model.Box(new Vector3(0f, -0.2f, -0.1f), new Vector3(0.08f, 0.2f, 0.1f), 6f);
      model.Box(new Vector3(0f, 0.04f, -0.1f), new Vector3(0.18f, 0.28f, 0.5f));
      model.Glow(new Vector3(0f, 0.2f, -0.1f), new Vector3(0.19f, 0.04f, 0.3f), Red);
      model.Disc(new Vector3(0f, 0.04f, 0.2f), 0.3f, 0.2f).Paint("gray");
      model.Box(new Vector3(0f, 0.12f, 0.58f), new Vector3(0.05f, 0.05f, 0.8f)).Named("barrelA");
      model.Box(new Vector3(0f, 0.04f, 0.58f), new Vector3(0.05f, 0.05f, 0.8f)).Named("barrelB");
      model.Box(new Vector3(0f, -0.04f, 0.58f), new Vector3(0.05f, 0.05f, 0.8f)).Named("barrelC");
      model.Disc(new Vector3(0f, 0.04f, 0.92f), 0.26f, 0.05f).Paint("gray");

      WeaponDefinition def = new WeaponDefinition("arsenal.gatlinglaser", "GATLING LASER", VanillaWeapon.Minigun) {
        Category = "heavy",
        Description = "Spins up first. Slows you down."
      };
      def.Stats.Add("DAMAGE", "10");
      def.Stats.Add("FIRE RATE", "15 / S AFTER SPIN-UP");
      def.Rarity = 2;
      def.Ammo = 100;
      def.Model = model;
      def.Behaviour = typeof(GatlingLaserBehaviour);
      def.Configure = w => { w.movementMultiplier = 0.8f; };
      return def;
    }
  }

  internal sealed class GatlingLaserBehaviour : WeaponBehaviour {
    private float spin;
    private float angle;
    private float next;
    private bool held;
    private Transform barrelA, barrelB, barrelC;
    private AudioSource whine;

    private void Awake() {
      CountsAttackAsShot = false;
    }

    public override void OnEquip() {
      // These names must match the Named calls in Define; a barrel that isn't found is skipped in
      // Update rather than failing.
      barrelA = transform.Find("barrelA");
      barrelB = transform.Find("barrelB");
      barrelC = transform.Find("barrelC");
      spin = 0f;
      // The AudioSource is created once and reused on every later equip.
      if (whine == null) {
        whine = gameObject.AddComponent<AudioSource>();
        whine.clip = Snd.Whine;
        whine.playOnAwake = false;
        whine.spatialBlend = 0f;
      }
    }

    public override void OnUnequip() {
      held = false;
      spin = 0f;
    }

    public override bool OnAttack() {
      if (whine != null) { whine.time = 0f; whine.Play(); }
      return true;
    }

    public override void OnAttackHeld(float seconds) {
      held = true;
    }

    public override void OnAttackReleased(float heldFor) {
      held = false;
      if (whine != null) whine.Stop();
    }

    private void Update() {
      if (!IsHeld) return;
      // Spin climbs toward 1 while held and falls toward 0 over 0.8 s after release; MoveTowards
      // lands exactly on 1, which the firing check below requires.
      spin = Mathf.MoveTowards(spin, held ? 1f : 0f, Time.deltaTime / (held ? GatlingLaser.SpinUp : 0.8f));
      angle += spin * 1400f * Time.deltaTime;
      Transform[] barrels = { barrelA, barrelB, barrelC };
      for (int i = 0; i < 3; i++) {
        if (barrels[i] == null) continue;
        // The barrels sit 120 degrees apart on an ellipse 0.06 wide and 0.08 tall around the
        // barrel axis; at full spin the ring turns 1400 degrees a second.
        float r = angle * Mathf.Deg2Rad + i * Mathf.PI * 2f / 3f;
        barrels[i].localPosition = new Vector3(Mathf.Sin(r) * 0.06f, 0.04f + Mathf.Cos(r) * 0.08f, 0.58f);
      }
      // A shot needs the trigger held, spin fully at 1 and the shot timer elapsed.
      if (!held || spin < 1f || Time.time < next) return;
      next = Time.time + GatlingLaser.Rate;
      Vector3 dir = (Aim + UnityEngine.Random.insideUnitSphere * 0.04f).normalized;
      GameShots.Fire(VanillaWeapon.LaserRifle, Owner, Muzzle, dir);
      Sounds.Play(Owner, Snd.LaserZap, 0.45f);
      Fx.Flash(Muzzle, GatlingLaser.Red, 0.5f, 0.05f);
      Fx.Line("WF GatlingTracer", Muzzle, Muzzle + dir * 0.9f, GatlingLaser.Red, 0.06f, 0.07f, 2.6f);
      Moves.PushTorso(Owner, -dir * 0.7f);
      Fx.Shake(dir * 0.06f);
      UseAmmo(1);
    }
  }
}
