/*
 * Builds and runs a two-colour portal gun whose portals lie on the x = 0 plane. PortalGun.Define
 * assembles the gun's model and definition and names PortalGunBehaviour as its behaviour. That
 * behaviour fires a harmless PortalShot, blue on attack and orange on block, and recolours the
 * gun's glowing parts to match. When the shot hits a body or wall it asks Portals to place a
 * portal of its colour there, or fizzles. Each Portal rides the body it is stuck to, finds its
 * other-colour partner through Portals, and dims its glow when that partner is missing or its exit
 * is blocked.
 */
using System.Collections.Generic;
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    /// <summary>
    /// One device, two holes: attack shoots blue, block shoots orange.
    /// </summary>
    static class PortalGun
    {
        public const float Length = 2.9f;
        public const float MinLength = 0.9f;
        public const float ShotSpeed = 70f;
        /// <summary>
        /// Used both as the definition's Cooldown and as the behaviour's own gate on block presses.
        /// </summary>
        public const float AltCooldown = 0.3f;
        public static readonly Color Blue = new Color(0.15f, 0.55f, 1f);
        public static readonly Color Orange = new Color(1f, 0.5f, 0.1f);
        static readonly Color Shell = new Color(0.92f, 0.92f, 0.95f);

        /// <summary>
        /// Muzzle sits at +z and the grip behind it. The three Glow parts are named so
        /// PortalGunBehaviour.Tint can find their renderers by name; renaming them stops the
        /// recolouring.
        /// </summary>
        public static WeaponDefinition Define()
        {
            WeaponModel model = new WeaponModel
            {
                Grip = new Vector3(0f, -0.06f, -0.12f),
                Muzzle = new Vector3(0f, 0.04f, 0.6f),
            };
            // Grip.
            model.Box(new Vector3(0f, -0.15f, -0.12f), new Vector3(0.07f, 0.19f, 0.08f), 12f, default(Color?), true);
            // Back of the gun: a ball.
            model.Ball(new Vector3(0f, 0.06f, -0.31f), 0.27f, Shell, true);
            // Body.
            model.Box(new Vector3(0f, 0.115f, -0.1f), new Vector3(0.15f, 0.13f, 0.44f), 0f, Shell, true);
            model.Box(new Vector3(0f, -0.025f, -0.14f), new Vector3(0.15f, 0.09f, 0.36f), -5f, Shell, true);
            model.Box(new Vector3(0f, 0.12f, 0.16f), new Vector3(0.14f, 0.1f, 0.14f), 12f, Shell, true);
            // The core and the light on top: they take the colour of the last shot.
            model.Glow(new Vector3(0f, 0.04f, 0.12f), new Vector3(0.11f, 0.075f, 0.34f), Blue, 2.6f, 0f, false).Named("Core");
            // Blue pushed 55% toward white; Tint applies the same mix to whichever colour is shot.
            model.Glow(new Vector3(-0.012f, 0.04f, 0.12f), new Vector3(0.115f, 0.025f, 0.3f), Color.Lerp(Blue, Color.white, 0.55f), 2.8f, 0f, false).Named("CoreHot");
            model.Glow(new Vector3(0f, 0.19f, -0.2f), new Vector3(0.05f, 0.025f, 0.06f), Blue, 2.4f, 0f, false).Named("Light");
            // Barrel, with two grey rings.
            model.Cylinder(new Vector3(0f, 0.04f, 0.37f), 0.2f, 0.2f, 0f, default(Color?), true);
            model.Cylinder(new Vector3(0f, 0.04f, 0.29f), 0.235f, 0.04f, 0f, default(Color?), false).Paint("gray");
            model.Cylinder(new Vector3(0f, 0.04f, 0.43f), 0.225f, 0.035f, 0f, default(Color?), false).Paint("gray");
            model.Cylinder(new Vector3(0f, 0.04f, 0.5f), 0.16f, 0.07f, 0f, default(Color?), true);
            // Vents: open slots behind the muzzle, each its own box.
            model.Box(new Vector3(0f, 0.17f, 0.43f), new Vector3(0.04f, 0.035f, 0.24f), -38f, default(Color?), false);
            model.Box(new Vector3(0f, 0.255f, 0.585f), new Vector3(0.04f, 0.035f, 0.15f), 12f, default(Color?), false);
            model.Box(new Vector3(0f, -0.09f, 0.43f), new Vector3(0.04f, 0.035f, 0.24f), 38f, default(Color?), false);
            model.Box(new Vector3(0f, -0.175f, 0.585f), new Vector3(0.04f, 0.035f, 0.15f), -12f, default(Color?), false);
            model.Box(new Vector3(-0.08f, 0.04f, 0.5f), new Vector3(0.03f, 0.035f, 0.26f), 0f, default(Color?), false);

            WeaponDefinition def = new WeaponDefinition("arsenal.portalgun", "PORTAL GUN", VanillaWeapon.Pistol)
            {
                Category = "gadgets",
                Description = "Attack: blue portal. Block: orange. Flat solid surfaces and big crates.",
            };
            def.Stats.Add("DAMAGE", "");
            def.Stats.Add("AMMO", "UNLIMITED");
            def.Stats.Add("RECOIL", "");
            def.Rarity = 4;
            def.Ammo = 999;
            def.Cooldown = AltCooldown;
            def.Model = model;
            def.Behaviour = typeof(PortalGunBehaviour);
            return def;
        }
    }

    /// <summary>
    /// The shot: it dies on the first hit and puts the portal where it landed, so it never hurts
    /// and never goes through.
    /// </summary>
    sealed class PortalShot : Projectile
    {
        /// <summary>
        /// Set by Shoot right after Fire; it picks which portal Place puts down and the colour of
        /// any fizzle.
        /// </summary>
        public bool Orange;
        protected override void OnHitPlayer(PlayerHit h) { }   // the gun never hurts

        protected override void OnHitObject(Rigidbody rb, RaycastHit h)
        {
            // A hit with no point has no surface to put a portal on.
            if (h.point == Vector3.zero) { Portals.Fizzle(transform.position, Orange, Owner); Die(); return; }
            // Logs details of a collider rejected by Portals.Host, only while PortalBullets.Bench
            // is set.
            if (PortalBullets.Bench && !Portals.Host(h.collider) && h.collider != null)
                Plugin.Log.LogInfo("Portal: not a host: " + h.collider.name + " (" + h.collider.GetType().Name
                    + ", size " + h.collider.bounds.size + ", body " + (rb != null ? rb.name + " kinematic " + rb.isKinematic : "none") + ")");
            // Host is checked first, so Place only runs on accepted colliders; either check
            // failing fizzles at the hit point, and the shot dies in every case.
            if (!Portals.Host(h.collider) || !Portals.Place(Owner, Orange, h)) { Portals.Fizzle(h.point, Orange, Owner); }
            Die();
        }

        protected override void OnHitWall(RaycastHit h)
        {
            // The flight direction is used for re-casting onto the surface; a nearly stopped shot
            // (speed under 0.01) falls back to straight down.
            Vector3 ray = Velocity.sqrMagnitude > 0.0001f ? Velocity.normalized : Vector3.down;
            // A wall hit with no point is re-found by a 2-unit cast starting 0.8 behind the shot,
            // so it reaches 1.2 past it.
            if (h.point == Vector3.zero && !Portals.SurfaceRay(transform.position - ray * 0.8f, ray, out h, 2f))
            { Portals.Fizzle(transform.position, Orange, Owner); Die(); return; }

            if (Portals.Decor(h.collider))   // the shot found decor, not a wall
            {
                // through keeps the decor hit because h is overwritten by the next cast, which
                // starts 0.05 before it and looks 4 units on for a real surface.
                Vector3 through = h.point;
                if (!Portals.SurfaceRay(through - ray * 0.05f, ray, out h, 4f))
                { through.x = 0f; transform.position = through + ray * 0.35f; return; }   // a gap: let the shot fly on
                // When a surface lies behind the decor, the shot moves to the decor hit and h now
                // holds the surface hit, so Place uses the surface.
                transform.position = through;
            }

            if (!Portals.Place(Owner, Orange, h))
            { Portals.Fizzle(h.point, Orange, Owner); }
            Die();
        }
    }

    /// <summary>One portal hole.</summary>
    sealed class Portal : MonoBehaviour
    {
        /// <summary>
        /// Owner and Orange together identify this portal: Partner asks Portals for the same
        /// owner's other colour.
        /// </summary>
        public Controller Owner;
        public bool Orange;
        /// <summary>
        /// World-space pose, flattened to x = 0: Normal points out of the surface and Tangent runs
        /// along it. Half, 1.45, is half of PortalGun.Length.
        /// </summary>
        public Vector3 Centre, Normal, Tangent;
        public float Half = 1.45f;
        public readonly List<Collider> Surfaces = new List<Collider>();

        // A portal on a moving body rides it.
        public Rigidbody Host;
        /// <summary>
        /// Stays true after the host is destroyed, which lets FixedUpdate tell a lost host from a
        /// portal that never had one.
        /// </summary>
        public bool HostWasSet;
        /// <summary>
        /// The pose in the host's local space; Follow turns it back into world space every update.
        /// </summary>
        public Vector3 HostCentre, HostNormal, HostTangent;
        public Color Colour = PortalGun.Blue;
        Transform glow;
        Material halo;
        float blockCheck;
        bool blocked;
        float born;
        bool fizzled;
        /// <summary>
        /// When set, overrides the partner lookup in Partner.
        /// </summary>
        public Portal Fixed;

        /// <summary>Move and turn with the body it is stuck to.</summary>
        public void Follow()
        {
            if (Host == null) { return; }
            Transform h = Host.transform;
            // A disabled host removes the portal, with the fizzle sound.
            if (!h.gameObject.activeInHierarchy)
            { Fizzled(); Destroy(gameObject); return; }
            Vector3 c = h.TransformPoint(HostCentre);        c.x = 0f;
            Vector3 n = h.TransformDirection(HostNormal);    n.x = 0f;
            Vector3 t = h.TransformDirection(HostTangent);   t.x = 0f;
            // Dropping x shortens any direction turned out of the plane: a unit normal tilted 60°
            // out of it flattens to length 0.5, the cut-off. Below that the previous pose is kept.
            if (n.sqrMagnitude < 0.25f || t.sqrMagnitude < 0.25f) { return; }   // in the middle of a turn
            Centre = c; Normal = n.normalized; Tangent = t.normalized;
            transform.position = Centre;
            // The portal's forward follows Tangent and its up follows Normal.
            transform.rotation = Quaternion.LookRotation(Tangent, Normal);
        }

        void FixedUpdate()
        {
            // Follow runs here and again in LateUpdate, so the portal tracks the host after
            // physics steps and before rendering.
            if (Host != null) { Follow(); return; }
            // Unity's == null is true for a destroyed Rigidbody, so a destroyed host lands here.
            if (HostWasSet) { Fizzled(); Destroy(gameObject); }   // its host is gone
        }

        /// <summary>
        /// The flag keeps the fizzle sound to one play even if several paths reach here.
        /// </summary>
        void Fizzled() { if (!fizzled) { fizzled = true; Sounds.Play(Owner, PortalSounds.Pick("portal_fizzle", null), 0.5f); } }

        void LateUpdate()
        {
            if (Host != null) { Follow(); }
        }

        public Portal Partner { get { return Fixed != null ? Fixed : (Owner != null ? Portals.Get(Owner, !Orange) : null); } }

        void Start()
        {
            born = Time.time;
            // Look and Halo are children found by name; either may be absent, and Update skips it.
            glow = transform.Find("Look");
            Transform ring = transform.Find("Halo");
            if (ring != null) { halo = ring.GetComponent<MeshRenderer>().sharedMaterial; }
        }

        // Checking the other end's exit is a cast, so it runs only every 0.25s.
        void Update()
        {
            if (Time.time >= blockCheck)
            {
                blockCheck = Time.time + 0.25f;
                // Blocked only when a partner exists and its exit fails Portals.ExitOpen for a
                // 0.3-unit box.
                blocked = Partner != null && !Portals.ExitOpen(this, new Vector3(0.3f, 0.3f, 0.3f), 0f, 0f, null, null);
            }
            // Full brightness needs a partner with an open exit; no partner gives 0.55, a blocked
            // exit 0.35.
            float fade = Partner == null ? 0.55f : blocked ? 0.35f : 1f;
            float pulse = Mathf.Sin((Time.time - born) * 4f);
            // pulse swings between -1 and 1, so at fade 1 the glow's height runs 0.88 to 1.12, and
            // at 0.55 it runs 0.484 to 0.616.
            if (glow != null) { glow.localScale = new Vector3(1f, (1f + pulse * 0.12f) * fade, 1f); }
            if (halo != null)
            {
                // Halo alpha runs 0.32 to 0.44 at full fade, and 0.112 to 0.154 when blocked.
                Color c = Colour; c.a = (0.38f + pulse * 0.06f) * fade;
                halo.color = c;
            }
        }

        void OnDestroyHalo() { if (halo != null) Destroy(halo); }
        /// <summary>
        /// Portals drops this portal before the halo material taken in Start is destroyed.
        /// </summary>
        void OnDestroy() { Portals.Forget(this); OnDestroyHalo(); }
    }

    /// <summary>Attack: blue. Block: orange.</summary>
    sealed class PortalGunBehaviour : WeaponBehaviour
    {
        /// <summary>
        /// Time after which the block button may shoot again.
        /// </summary>
        float altReady;
        bool lastOrange;
        Material[] core;

        void Awake()
        {
            CountsAttackAsShot = false;
        }

        public override void OnEquip()
        {
            PortalRunner.Ensure();
            // Equipping restores the last shot's colour: blue on first equip, since lastOrange
            // starts false.
            Tint(lastOrange);
            Sounds.Play(Owner, PortalSounds.Pick("portal_gun_on", null), 0.5f);
        }

        void Tint(bool orange)
        {
            lastOrange = orange;
            if (core == null)   // our own copies of the materials, not the shared ones
            {
                // Renderer.material gives each renderer its own material instance, whose name
                // Unity changes, so it is set back to the renderer's name for the CoreHot check
                // below.
                List<Material> bits = new List<Material>();
                foreach (MeshRenderer mr in GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (mr.name == "Core" || mr.name == "CoreHot" || mr.name == "Light")
                    {
                        mr.material.name = mr.name;
                        bits.Add(mr.material);
                    }
                }
                // Built once and reused; renderers added later are not picked up.
                core = bits.ToArray();
            }
            Color c = orange ? PortalGun.Orange : PortalGun.Blue;
            foreach (Material m in core)
            {
                if (m == null) { continue; }
                bool hot = m.name == "CoreHot";
                Color tint = hot ? Color.Lerp(c, Color.white, 0.55f) : c;
                m.color = tint;
                // Emission is the tint times 2.8 for the hot strip, else 2.6, matching Core and
                // CoreHot in Define; the Light, defined at 2.4, gets 2.6 from the first tint on.
                if (m.HasProperty("_EmissionColor")) { m.SetColor("_EmissionColor", tint * (hot ? 2.8f : 2.6f)); }
            }
        }

        /// <summary>
        /// Attack always reports success; block has its own 0.3 s gate, so presses sooner than that
        /// do nothing.
        /// </summary>
        public override bool OnAttack() { Shoot(false); return true; }
        public override void OnAltPressed() { if (Time.time < altReady) { return; } altReady = Time.time + PortalGun.AltCooldown; Shoot(true); }

        void Shoot(bool orange)
        {
            Tint(orange);
            Color c = orange ? PortalGun.Orange : PortalGun.Blue;
            WeaponModel stream = new WeaponModel().Glow(Vector3.zero, new Vector3(0.14f, 0.14f, 0.3f), c, 2.5f, 0f, false);
            // The shot leaves the muzzle along Aim at 70 units per second.
            PortalShot s = Projectile.Fire<PortalShot>(Owner, Muzzle, Aim * PortalGun.ShotSpeed, stream, c, 0.12f, 0.12f);
            // No gravity, damage or push; Orange must be set here because the shot reads it on its
            // first hit.
            s.Orange = orange; s.Gravity = 0f; s.Damage = 0f; s.Push = 0f; s.Pierce = true; s.Blockable = false;
            // 1.2 s at 70 units per second gives a reach of 84 units before it expires.
            s.Life = 1.2f;
            Fx.Flash(Muzzle, c, 0.8f, 0.1f);
            Sounds.Play(Owner, Private.Sound(orange ? "portal_shot_orange" : "portal_shot_blue", Snd.PortalShot), 0.8f);
        }
    }
}
