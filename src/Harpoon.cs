/*
 * Defines a revolver-based harpoon gun that fires a spear projectile tied to the muzzle by a rope.
 * A spear that hits a player damages them, sticks to the hit body part and adds a Reeled component
 * that pulls the victim toward the shooter. When the reel ends, its callback cuts the rope and
 * destroys the spear. A spear that hits a wall sticks and is removed with its rope after 0.5 s,
 * and one that expires cuts its rope and dies.
 */
using System;
using UnityEngine;
using WeaponFramework;

// ----------------------------------------------------------------------
//  HARPOON GUN — fires a spear tied to you by a rope. A direct hit pulls the
//  target back to you.
// ----------------------------------------------------------------------
namespace Arsenal {
  internal static class Harpoon {
    public const float Speed = 58f;
    public const float Damage = 28f;
    public const float ReelTime = 0.55f;
    public const float ReelSpeed = 26f;

    /// <summary>
    /// Builds the spear's visual model, a long shaft with angled gray pieces at its tip, which is
    /// passed to Projectile.Fire for each shot.
    /// </summary>
    public static WeaponModel Spear() {
      return new WeaponModel()
        .Box(new Vector3(0f, 0f, -0.35f), new Vector3(0.035f, 0.035f, 0.8f))
        .Box(new Vector3(0f, 0.013f, 0.063f), new Vector3(0.03f, 0.06f, 0.182f), -35f).Paint("gray")
        .Box(new Vector3(0f, -0.013f, 0.063f), new Vector3(0.03f, 0.06f, 0.182f), 35f).Paint("gray")
        .Box(new Vector3(0f, 0f, 0.12f), new Vector3(0.03f, 0.05f, 0.16f)).Paint("gray");
    }

    public static WeaponDefinition Define() {
      WeaponModel model = new WeaponModel {
        Grip = new Vector3(0f, -0.11f, -0.1f),
        Muzzle = new Vector3(0f, 0.06f, 0.95f)
      };
      model.Box(new Vector3(0f, -0.13f, -0.12f), new Vector3(0.07f, 0.2f, 0.09f), 12f);
      model.Box(new Vector3(0f, -0.084f, -0.38f), new Vector3(0.07f, 0.15f, 0.461f), -8f);
      model.Box(new Vector3(0f, 0f, 0.1f), new Vector3(0.09f, 0.14f, 0.7f));
      model.Cylinder(new Vector3(0f, 0.06f, 0.58f), 0.07f, 0.42f);
      model.Box(new Vector3(0f, 0.086f, 0.12f), new Vector3(0.06f, 0.057f, 0.2f)).Paint("gray");
      model.Box(new Vector3(0f, 0.06f, 0.88f), new Vector3(0.03f, 0.03f, 0.22f)).Paint("gray");
      model.Box(new Vector3(0f, 0.072f, 0.988f), new Vector3(0.025f, 0.045f, 0.129f), -35f).Paint("gray");
      model.Box(new Vector3(0f, 0.048f, 0.988f), new Vector3(0.025f, 0.045f, 0.129f), 35f).Paint("gray");

      WeaponDefinition def = new WeaponDefinition("arsenal.harpoon", "HARPOON GUN", VanillaWeapon.Revolver) {
        Category = "control",
        Description = "Reels whoever it hits back to you."
      };
      def.Stats.Add("DAMAGE", "28 + REEL");
      def.Rarity = 5;
      def.Ammo = 4;
      def.Cooldown = 0.9f;
      def.Model = model;
      def.Behaviour = typeof(HarpoonBehaviour);
      return def;
    }
  }

  internal sealed class HarpoonBehaviour : WeaponBehaviour {
    public override bool OnAttack() {
      Vector3 dir = Aim;
      HarpoonShot shot = Projectile.Fire<HarpoonShot>(Owner, Muzzle, dir * Harpoon.Speed, Harpoon.Spear());
      shot.Damage = Harpoon.Damage;
      shot.Push = 0f;
      shot.Gravity = 0.18f;
      shot.Radius = 0.14f;
      // At a speed of 58 and a life of 0.62 s, the spear covers roughly 36 units before it
      // expires, ignoring its light gravity.
      shot.Life = 0.62f;
      shot.Gun = MuzzleTransform;
      // The rope runs from the gun muzzle to the spear's own transform, so it follows the spear
      // both in flight and while stuck.
      shot.Rope = Rope.Between(MuzzleTransform, shot.transform, Vector3.zero, new Color(0.1f, 0.1f, 0.1f), 0.045f);
      Sounds.Play(Owner, Snd.HarpoonFire, 1f);
      Moves.Push(Owner, -dir * 3f);
      Fx.Shake(dir * 0.3f);
      return true;
    }
  }

  // The spear: sticks where it hits and reels a hit player in.
  internal sealed class HarpoonShot : Projectile {
    public Transform Gun;
    public Rope Rope;
    private Transform follow;
    private Vector3 local;

    private void LateUpdate() {
      if (follow == null) return;
      // Running after the frame's movement, this puts the spear back at the stored local hit point
      // on the body part, so it rides along with the limb.
      Vector3 p = follow.TransformPoint(local);
      p.x = 0f; // hold in the 2D plane
      transform.position = p;
    }

    protected override void OnHitPlayer(PlayerHit h) {
      Hits.Damage(Owner, h, Damage, Velocity, 0f, false);
      Sounds.Play(Owner, Snd.HarpoonHit, 1f);
      Sounds.Play(Owner, Snd.Reel, 0.8f);
      Fx.Flash(h.Point, Color.white, 0.8f, 0.15f);
      Stick();
      follow = h.Part.transform;
      local = follow.InverseTransformPoint(h.Point);
      Reeled reel = h.Victim.gameObject.AddComponent<Reeled>();
      reel.By = Owner;
      reel.Until = Time.time + Harpoon.ReelTime;
      reel.OnDone = () => {
        if (Rope != null) Rope.Cut();
        // Unity's null check covers a spear that was already destroyed before the reel ended.
        if (this != null) Destroy(gameObject);
      };
    }

    protected override void OnHitWall(RaycastHit h) {
      Sounds.Play(Owner, Snd.Clank, 0.8f);
      Fx.Flash(h.point, new Color(1f, 0.9f, 0.6f), 0.5f, 0.12f);
      Stick();
      Destroy(gameObject, 0.5f);
      if (Rope != null) Destroy(Rope.gameObject, 0.5f);
    }

    protected override void OnExpire() {
      if (Rope != null) Rope.Cut();
      Die();
    }
  }

  // Drags a player toward its owner, then fires a callback.
  internal sealed class Reeled : MonoBehaviour {
    public Controller By;
    /// <summary>
    /// Time.time at which the reel stops even if the victim hasn't reached the owner.
    /// </summary>
    public float Until;
    public Action OnDone;
    private Rigidbody torso;

    /// <summary>
    /// The torso is cached once; if none is found, the first FixedUpdate ends the reel.
    /// </summary>
    private void Start() { torso = Players.Torso(GetComponent<Controller>()); }

    private void FixedUpdate() {
      Controller victim = GetComponent<Controller>();
      if (Time.time >= Until || By == null || Players.IsDead(victim) || torso == null) {
        Finish();
        return;
      }
      Vector3 to = Players.Center(By) - torso.position;
      to.x = 0f;
      // The reel stops early once the torso is within 1.2 units of the owner's centre.
      if (to.magnitude < 1.2f) {
        Finish();
        return;
      }
      // Each physics step moves every non-kinematic body 35% of the way toward this velocity, so
      // the pull builds up instead of snapping: a body at rest reaches about 9.1 toward the owner
      // after one step and about 15 after two.
      Vector3 vel = to.normalized * Harpoon.ReelSpeed + Vector3.up * 2f;
      foreach (Rigidbody b in Players.Bodies(victim)) {
        if (b.isKinematic) continue;
        b.velocity = Vector3.Lerp(b.velocity, vel, 0.35f);
      }
    }

    private void Finish() {
      // OnDone is cleared after its call, so the rope cut and spear removal run only once before
      // the component removes itself.
      if (OnDone != null) { OnDone(); OnDone = null; }
      Destroy(this);
    }
  }
}
