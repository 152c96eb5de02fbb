/*
 * Defines the enchanted bow and the fire on its arrows. Define hooks Dress into both the held
 * model and the pickup, and Configure swaps the shot clips and arrow skin when Mc.Bow is non-null.
 * Each shot gets a FireArrow that draws a flame or embers. When StickyObject.Stick runs, the
 * Harmony postfix in FireArrowHit burns a living player other than the shooter and adds
 * BurningLook, which removes itself once Status.IsBurning turns false.
 */
using HarmonyLib;
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // Five arrows that burn whoever they sink into. Uses the recolored bow sprite when it
    // is available, otherwise the model is tinted purple and shimmers.
    internal static class EnchantedBow
    {
        public static readonly Color Purple = new Color(0.62f, 0.35f, 1f);
        public static readonly Color Shine = new Color(0.95f, 0.75f, 1f);
        public const float BurnDps = 7f;
        public const float BurnTime = 4f;

        public static WeaponDefinition Define()
        {
            var d = new WeaponDefinition("arsenal.enchantedbow", "ENCHANTED BOW", VanillaWeapon.AssaultRifle)
            {
                Category = "rifles",
                Description = "Fire arrows: whoever they hit burns.",
            };
            d.Stats.Add("DAMAGE", "BOW + BURN");
            d.Rarity = 2;
            d.Ammo = 5;
            d.ChargeTime = 0.6f;
            d.ChargePower = 1.4f;
            d.Behaviour = typeof(EnchantedBowBehaviour);
            d.ConfigureModel = go => Dress(go, false);
            d.ConfigurePickup = p => Dress(p, true);

            // Both swaps need Mc.Bow; if there are no bow_shoot clips, the weapon keeps its own.
            d.Configure = w =>
            {
                if (Mc.Bow == null) return;
                AudioClip[] shoot = Mc.Sounds("bow_shoot");
                if (shoot != null) w.clips = shoot;
                w.projectile = Mc.SkinnedArrow(w.projectile);
            };
            return d;
        }

        static void Dress(GameObject go, bool pickup)
        {
            // A non-null Mc.Bow picks the sprite look; otherwise the code falls through to the
            // tint and Shimmer at the end.
            if (Mc.Bow != null)
            {
                Texture2D[][] frames = Mc.Frames(Mc.Bow, true);

                // Pickups show the first frame of the first row and return here, without the
                // BowSprite the held weapon gets.
                if (pickup)
                {
                    Mc.DressPickupBow(go, true);
                    FlatSprite ps = go.GetComponentInChildren<FlatSprite>(true);
                    if (ps != null) ps.Show(frames[0][0]);
                    return;
                }

                Weapon weapon = go.GetComponent<Weapon>();
                // The hand position is read before HideModel runs and becomes the sprite's
                // position, with zero as the fallback.
                Transform hand = Mc.HandPosition(go.transform);
                Mc.HideModel(go.transform);
                FlatSprite flat = Mc.Flat(go.transform, Mc.Bow[0], 1.05f, 135f, Mc.BowGrip,
                    hand != null ? hand.localPosition : Vector3.zero, true);
                var bow = go.AddComponent<BowSprite>();
                bow.Weapon = weapon;
                bow.Flat = flat;
                bow.Glint = true;
                flat.Show(frames[0][0]);
                bow.DrawSound = Private.Sound("bow_draw");
                return;
            }

            Looks.Tint(go, Purple, 0.6f);
            go.AddComponent<Shimmer>();
        }
    }

    internal sealed class EnchantedBowBehaviour : WeaponBehaviour
    {
        /// <summary>
        /// The arrow carries the shooter so FireArrowHit can skip the owner and credit the burn.
        /// </summary>
        public override void OnShot(GameObject projectile)
        {
            projectile.AddComponent<FireArrow>().Shooter = Owner;
        }
    }

    // A flame at the arrow's back end; 2.5 seconds after the arrow sticks the flame goes out.
    // Without a flame sprite, embers are drawn instead.
    internal sealed class FireArrow : MonoBehaviour
    {
        public Controller Shooter;
        public bool Lit;
        private float stuckAt = -1f;
        private StickyObject sticky;
        private Flipbook fire;
        private float nextEmber;

        private void Start()
        {
            sticky = GetComponent<StickyObject>();
            // When FireOn gives null, LateUpdate draws embers instead of moving a flame.
            fire = Mc.FireOn(transform, Vector3.zero, 0.7f, "fire_0");
        }

        private void LateUpdate()
        {
            // The tail is 0.35 behind the arrow along its forward axis, and the flame's offset is
            // that point taken relative to the arrow and raised by 0.15.
            var tail = transform.position - transform.forward * 0.35f;
            if (fire != null) fire.Offset = tail - transform.position + Vector3.up * 0.15f;

            // The time is taken only on the first frame that sticky reports a stickObject, since
            // stuckAt stays negative until then.
            if (stuckAt < 0f && sticky != null && sticky.stickObject != null)
                stuckAt = Time.time;

            if (stuckAt >= 0f && Time.time - stuckAt > 2.5f)
            {
                if (fire != null) UnityEngine.Object.Destroy(fire.gameObject);
                UnityEngine.Object.Destroy(this);
                return;
            }

            // Embers spawn at most every 0.03 seconds, and only when there is no flame object.
            if (fire != null || Time.time < nextEmber) return;
            nextEmber = Time.time + 0.03f;
            var p = tail + UnityEngine.Random.insideUnitSphere * 0.12f;
            var e = Fx.Front(p);
            Fx.Line("WF Fire", e, e + new Vector3(0f, UnityEngine.Random.Range(0.25f, 0.55f), UnityEngine.Random.Range(-0.1f, 0.1f)),
                Color.Lerp(FlareGun.Flame, Color.yellow, UnityEngine.Random.value * 0.5f), 0.1f, 0.25f, 2.6f, false);
        }
    }

    // An on-fire look until the burn runs out: two flipbook flames over the torso.
    internal sealed class BurningLook : MonoBehaviour
    {
        private Controller player;
        private Flipbook upper, lower;
        private float since;

        public static void On(Controller victim)
        {
            // Only when the fire sprite loaded, and once per player.
            if (Mc.Fire("fire_0") == null || victim.GetComponent<BurningLook>() != null) return;
            victim.gameObject.AddComponent<BurningLook>();
        }

        private void Start()
        {
            player = GetComponent<Controller>();
            Rigidbody torso = Players.Torso(player);
            // The flames go on the torso rigidbody if Players.Torso finds one, otherwise on the
            // player's own transform.
            Transform root = torso != null ? torso.transform : transform;
            upper = Mc.FireOn(root, new Vector3(-0.2f, 0.1f, 0f), 1.6f, "fire_0");
            lower = Mc.FireOn(root, new Vector3(-0.25f, -0.45f, 0.15f), 1.3f, "fire_1");
        }

        private void Update()
        {
            since += Time.deltaTime;
            if (since <= 0.3f) return;                  // let the burn land first
            // After the grace period, the first frame the player is missing, dead or no longer
            // burning removes both flames and this component, so BurningLook.On can add a new one
            // later.
            if (player == null || Players.IsDead(player) || !Status.IsBurning(player))
            {
                if (upper != null) UnityEngine.Object.Destroy(upper.gameObject);
                if (lower != null) UnityEngine.Object.Destroy(lower.gameObject);
                UnityEngine.Object.Destroy(this);
            }
        }
    }

    [HarmonyPatch]
    internal static class FireArrowHit
    {
        /// <summary>
        /// The postfix sees every stick, for any sticky object; only those carrying a FireArrow go
        /// on.
        /// </summary>
        [HarmonyPatch(typeof(StickyObject), "Stick"), HarmonyPostfix]
        private static void Stuck(StickyObject __instance, Rigidbody hitRig)
        {
            var arrow = __instance.GetComponent<FireArrow>();
            // Lit is set before burning, so one arrow burns at most one player, once.
            if (arrow == null || arrow.Lit || hitRig == null) return;
            if (hitRig.GetComponent<BodyPart>() == null) return;   // stakes into floors too
            // In network matches the arrow still sticks but nothing is set on fire.
            if (MatchmakingHandler.IsNetworkMatch) return;

            var victim = hitRig.transform.root.GetComponent<Controller>();
            if (victim == null || victim == arrow.Shooter || Players.IsDead(victim)) return;

            arrow.Lit = true;
            Status.Burn(victim, arrow.Shooter, EnchantedBow.BurnDps, EnchantedBow.BurnTime);
            BurningLook.On(victim);
            AudioClip lit = Private.Sound("fire_ignite");
            if (lit != null) Sounds.Play(victim, lit, 0.8f);
        }
    }
}
