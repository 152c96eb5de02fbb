/*
 * Defines a sledgehammer-based melee weapon whose punch hits harder and which sends out a
 * shockwave when it strikes the ground soon after a swing. Configure raises the swing force and
 * the PunchForce damage and force multipliers. On equip the behaviour hooks the PunchForce
 * ground-collision event, and AfterAttack records the swing time. Slam uses that time to decide
 * whether a ground hit counts, then damages, lifts and stuns each player the radius query returns
 * and plays ring, flash and dust effects.
 */
using UnityEngine;
using WeaponFramework;

// ----------------------------------------------------------------------
//  HAMMER — a shockwave on the ground hit.
// ----------------------------------------------------------------------
namespace Arsenal {
  internal static class Hammer {
    public const float WaveRadius = 4f;
    public const float WaveDamage = 14f;
    public const float WaveLift = 12f;

    public static WeaponDefinition Define() {
      WeaponModel model = new WeaponModel {
        Grip = new Vector3(0f, 0f, -0.2f),
        OffHandGrip = new Vector3(0f, 0f, 0.2f)
      };
      model.Box(new Vector3(0f, 0f, 0.2f), new Vector3(0.06f, 0.065f, 1.25f));
      model.Box(new Vector3(0f, 0f, -0.3f), new Vector3(0.065f, 0.07f, 0.2f)).Paint("gray");
      model.Box(new Vector3(0f, 0f, 0.92f), new Vector3(0.16f, 0.46f, 0.3f)).Named("head");
      model.Box(new Vector3(0f, 0f, 0.92f), new Vector3(0.17f, 0.48f, 0.06f)).Paint("gray");
      model.Box(new Vector3(0f, 0.244f, 0.92f), new Vector3(0.17f, 0.052f, 0.32f)).Paint("gray");
      model.Box(new Vector3(0f, -0.244f, 0.92f), new Vector3(0.17f, 0.052f, 0.32f)).Paint("gray");

      WeaponDefinition def = new WeaponDefinition("arsenal.hammer", "HAMMER", VanillaWeapon.SledgeHammer);
      def.Category = "melee";
      def.Description = "Slam the ground for a shockwave.";
      def.Stats.Add("DAMAGE", "3.2X PUNCH + SHOCKWAVE");
      def.Rarity = 7;
      def.Ammo = 15;
      def.Cooldown = 1f;
      def.Model = model;
      def.Behaviour = typeof(HammerBehaviour);
      def.DrawSounds = new[] { Snd.Grab };
      def.ShootSounds = new[] { Snd.HeavyWhoosh };
      def.Configure = w => {
        w.swingForceMultiplier = 6.5f;
        Hold.Lighter(w);
        w.movementMultiplier = 0.9f;
        PunchForce pf = w.GetComponent<PunchForce>();
        // PunchForce settings are changed only when the weapon carries that component.
        if (pf != null) {
          pf.damageMultiplier = 3.2f;
          pf.forceMultiplier = 2.2f;
          pf.clips = new[] { Snd.Punch };
        }
      };
      return def;
    }
  }

  internal sealed class HammerBehaviour : WeaponBehaviour {
    private PunchForce pf;
    /// <summary>
    /// Both times start at -10, so ground hits are rejected until a swing is recorded, while the
    /// slam cooldown is already clear.
    /// </summary>
    private float swungAt = -10f;
    private float slammedAt = -10f;

    public override void OnEquip() {
      // The null check keeps the listener from being added again on each re-equip.
      if (pf == null) {
        pf = GetComponent<PunchForce>();
        if (pf != null) pf.groundCollisionEvent.AddListener(Slam);
      }
    }

    public override void AfterAttack() {
      swungAt = Time.time;
    }

    private void Slam() {
      // A slam needs the hammer held, a swing within the last 0.6 s and at least 0.5 s since the
      // previous slam.
      if (!IsHeld || Time.time - swungAt > 0.6f || Time.time - slammedAt < 0.5f) return;
      slammedAt = Time.time;
      Transform head = transform.Find("head");
      Vector3 at = head != null ? head.position : transform.position + transform.forward;
      // Flattening to x = 0 puts the wave centre in the same 2D plane the players move in.
      at.x = 0f;
      foreach (PlayerHit h in Hits.InRadius(Owner, at, Hammer.WaveRadius, false)) {
        // Falloff is divided by radius + 1, so even a victim at the edge keeps some strength: at 4
        // of 5 units away falloff = 0.2, giving 14 * 0.6 = 8.4 damage and 12 * 0.68 = 8.16 lift.
        float falloff = 1f - Mathf.Clamp01(Vector3.Distance(Players.Center(h.Victim), at) / (Hammer.WaveRadius + 1f));
        // Damage is never less than half of WaveDamage: 14 at the centre and never below 7.
        Hits.Damage(Owner, h, Hammer.WaveDamage * (0.5f + 0.5f * falloff), Vector3.up, 0f, false);
        Vector3 away = Players.Center(h.Victim) - at;
        // With x and y cleared only z remains, so the sideways shove is a fixed 6 along the ground
        // away from the centre; a victim straight above gets none, because normalizing a zero
        // vector gives zero.
        away.x = 0f;
        away.y = 0f;
        Moves.Push(h.Victim, Vector3.up * Hammer.WaveLift * (0.6f + 0.4f * falloff) + away.normalized * 6f);
        Status.Stun(h.Victim, 0.5f);
      }
      Blast.Ring(at, Hammer.WaveRadius, new Color(1f, 0.9f, 0.7f), 0.35f);
      Blast.Ring(at, Hammer.WaveRadius * 0.6f, Color.white, 0.25f);
      Fx.Flash(at, new Color(1f, 0.85f, 0.6f), 1.6f, 0.2f);
      for (int i = 0; i < 8; i++) {
        // Eight dust streaks fan upward in the y-z plane, with y kept between 0.4 and 1 before
        // normalizing so none point downward.
        Vector3 dir = new Vector3(0f, UnityEngine.Random.Range(0.4f, 1f), UnityEngine.Random.Range(-1f, 1f)).normalized;
        Fx.Line("WF Dust", at, at + dir * UnityEngine.Random.Range(0.8f, 1.8f), new Color(0.75f, 0.7f, 0.6f, 0.8f), 0.08f, 0.35f);
      }
      Sounds.Play(Owner, Snd.Slam, 1f);
      Fx.Shake(Vector3.down * 1.4f);
    }
  }
}
