/*
 * Defines a pistol-based water cannon that deals no damage and instead sprays Drop projectiles
 * that push players and call Status.Extinguish on them. The attack hooks only set a spraying flag.
 * FixedUpdate keeps the looping sound in step with that flag, drains the tank while spraying and,
 * at most once per Rate seconds, fires a drop with random spread plus a small shove back on the
 * owner. Each equip refills the tank to 3.5 s of spraying; once it empties, the behaviour stops
 * spraying and calls Drop().
 */
using UnityEngine;
using WeaponFramework;

// ----------------------------------------------------------------------
//  WATER CANNON — a stream that shoves and puts fires out.
// ----------------------------------------------------------------------
namespace Arsenal {
  internal static class WaterCannon {
    /// <summary>
    /// Minimum gap between drops; 0.035 s allows up to about 28 a second, though drops are fired
    /// only on physics steps.
    /// </summary>
    public const float Rate = 0.035f;
    public const float Speed = 30f;
    /// <summary>
    /// The tank is measured in seconds of spraying and drops by fixedDeltaTime on each physics step
    /// while the flag is set.
    /// </summary>
    public const float Tank = 3.5f;
    public const float Push = 2.1f;
    public static readonly Color Water = new Color(0.45f, 0.75f, 1f, 0.85f);

    public static WeaponDefinition Define() {
      WeaponModel model = new WeaponModel {
        Grip = new Vector3(0f, -0.06f, -0.12f),
        Muzzle = new Vector3(0f, 0.04f, 0.78f)
      };
      model.Box(new Vector3(0f, -0.16f, -0.14f), new Vector3(0.08f, 0.2f, 0.1f), 12f);
      model.Cylinder(new Vector3(0f, 0.16f, 0f), 0.24f, 0.34f, 90f, new Color(0.3f, 0.55f, 0.9f));
      model.Box(new Vector3(0f, 0.02f, 0.1f), new Vector3(0.1f, 0.15f, 0.5f));
      model.Cylinder(new Vector3(0f, 0.04f, 0.57f), 0.08f, 0.46f);
      model.Disc(new Vector3(0f, 0.04f, 0.78f), 0.15f, 0.05f).Paint("gray");

      WeaponDefinition def = new WeaponDefinition("arsenal.watercannon", "WATER CANNON", VanillaWeapon.Pistol) {
        Category = "heavy",
        Description = "No damage. Hold to shove. Puts out fires."
      };
      def.Stats.Add("DAMAGE", "NONE, PUSHES");
      def.Stats.Add("FIRE RATE", "HOLD");
      def.Rarity = 6;
      def.Ammo = 99;
      def.Model = model;
      def.Behaviour = typeof(WaterCannonBehaviour);
      def.Configure = w => { w.movementMultiplier = 0.9f; };
      return def;
    }
  }

  internal sealed class WaterCannonBehaviour : WeaponBehaviour {
    private float tank;
    private float next;
    private bool spraying;
    private AudioSource loop;

    public override void OnEquip() {
      tank = WaterCannon.Tank;
      if (loop == null) {
        loop = gameObject.AddComponent<AudioSource>();
        loop.clip = Snd.WaterLoop;
        loop.loop = true;
        loop.playOnAwake = false;
        loop.spatialBlend = 0f;
        loop.volume = 0.6f;
      }
    }

    public override void OnUnequip() {
      spraying = false;
      if (loop != null) loop.Stop();
    }

    public override bool OnAttack() {
      return true;
    }

    public override void OnAttackHeld(float seconds) {
      spraying = true;
    }

    public override void OnAttackReleased(float heldFor) {
      spraying = false;
    }

    private void FixedUpdate() {
      if (!IsHeld) return;
      if (loop != null) {
        if (spraying && !loop.isPlaying) loop.Play();
        else if (!spraying && loop.isPlaying) loop.Stop();
      }
      if (!spraying) return;
      tank -= Time.fixedDeltaTime;
      if (tank <= 0f) {
        spraying = false;
        Drop();
        return;
      }
      if (Time.time < next) return;
      next = Time.time + WaterCannon.Rate;
      Vector3 dir = (Aim + Random.insideUnitSphere * 0.06f).normalized;
      // Launch speed is 30 scaled by 0.9 to 1.05, giving 27 to 31.5, with a spread of up to 0.06
      // added to the aim before normalizing.
      Drop d = Projectile.Fire<Drop>(Owner, Muzzle, dir * WaterCannon.Speed * Random.Range(0.9f, 1.05f), null, WaterCannon.Water, 0.16f, 0.09f);
      d.Gravity = 0.55f;
      d.Radius = 0.14f;
      d.Damage = 0f;
      d.Push = WaterCannon.Push;
      d.Life = 0.8f;
      d.Blockable = false;
      Moves.PushTorso(Owner, -dir * 0.9f);
    }
  }

  internal sealed class Drop : Projectile {
    protected override void OnHitPlayer(PlayerHit h) {
      // The shove follows the drop's travel direction with a fixed strength of Push, which is 2.1
      // for cannon drops.
      Moves.Push(h.Victim, Velocity.normalized * Push);
      Status.Extinguish(h.Victim);
      Splash();
    }

    protected override void OnHitWall(RaycastHit h) {
      Splash();
    }

    protected override void OnExpire() {
      Die();
    }

    private void Splash() {
      // Only 35% of splashes flash, and 30% of those play a sound, so about 10.5% of drops make a
      // splash sound.
      if (Random.value < 0.35f) {
        Fx.Flash(transform.position, WaterCannon.Water, 0.4f, 0.12f);
        if (Random.value < 0.3f) Sounds.Play(Owner, Snd.Splash, 0.25f);
      }
      Die();
    }
  }
}
