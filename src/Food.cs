/*
 * Defines four foods (burger, chicken, apple, cookie) as weapons in a consumables category and
 * records each one's heal amount by id while Define is enumerated. Food is eaten in one of two
 * ways. FoodBehaviour's attack feeds the holder and disarms them on the next frame. The Harmony
 * patches on WeaponPickUp note who threw a food pickup and, when it strikes another living
 * player's body within 2.5 seconds, feed that player and destroy the pickup. Feed caps health at
 * 100 and starts its delayed sound and star coroutines on Sparkle's shared runner. Each food's 3D
 * shape is hidden behind a flat billboard wherever a sprite for it is found.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    /// <summary>Food you carry around and eat, healing while you stand still.</summary>
    internal static class Food
    {
        public const string Category = "arsenal.consumables";

        public static readonly Color Gold = new Color(1f, 0.9f, 0.45f);

        /// <summary>
        /// Filled only as Define's iterator runs, because yield return makes its body lazy; before
        /// that, or for an id not in the table, HealOf falls back to 20.
        /// </summary>
        private static readonly Dictionary<string, float> heal = new Dictionary<string, float>();

        public static float HealOf(string id)
        {
            float value;
            // After Define has run, "arsenal.burger" gives 40; "", which FoodBehaviour passes when
            // the weapon has no registry info, gives 20.
            return heal.TryGetValue(id, out value) ? value : 20f;
        }

        public static void AddCategory()
        {
            WeaponRegistry.AddCategory(Category, "CONSUMABLES", 950, "Used up rather than fired: food to eat, pearls to throw.");
        }

        public static IEnumerable<WeaponDefinition> Define()
        {
            // Each item's Heal feeds the description text, the HEALS stat, the heal table and the
            // pickup, so changing it here changes all four together.
            var food = new[]
            {
                new Item { Name = "burger", Label = "BURGER", Heal = 40f, Look = Burger() },
                new Item { Name = "chicken", Label = "CHICKEN", Heal = 30f, Look = Chicken() },
                new Item { Name = "apple", Label = "APPLE", Heal = 20f, Look = Apple() },
                new Item { Name = "cookie", Label = "COOKIE", Heal = 15f, Look = Cookie() }
            };

            foreach (var it in food)
            {
                // The "arsenal." prefix must match the ids tested in IsPixelFood; pic is the bare
                // name used for the sprite lookup and for the apple/cookie size bump in Dress.
                string id = "arsenal." + it.Name;
                string pic = it.Name;
                // Enumerating Define again rewrites the same values, so repeat calls are harmless.
                heal[id] = it.Heal;

                var d = new WeaponDefinition(id, it.Label, VanillaWeapon.Redbull)
                {
                    Category = Category,
                    Description = "Attack to eat it (heals " + it.Heal.ToString("0") + "). Throw it to heal whoever it hits.",
                    Rarity = 3,
                    Ammo = 1,
                    Model = it.Look,
                    Behaviour = typeof(FoodBehaviour),
                    ConfigureModel = go => Dress(go.transform, pic, 0.4f),
                    ConfigurePickup = p =>
                    {
                        // Pickups are drawn larger than the held model (0.55 against 0.4); with
                        // the apple and cookie bump these become 0.715 and 0.52 on the ground.
                        Dress(p.transform, pic, 0.55f);
                        // The FoodPickup component is what ThrownFood looks for. Copying Heal and
                        // id onto it makes thrown food heal the same amount and play the same
                        // sounds as eaten food.
                        var pick = p.AddComponent<FoodPickup>();
                        pick.Heal = it.Heal;
                        pick.Id = id;
                    }
                };
                // HEALS is the only stat given a value; the other four are added with empty
                // strings.
                d.Stats.Add("DAMAGE", "");
                d.Stats.Add("FIRE RATE", "");
                d.Stats.Add("AMMO", "");
                d.Stats.Add("RECOIL", "");
                d.Stats.Add("HEALS", it.Heal.ToString("0"));
                yield return d;
            }
        }

        /// <summary>Eat one of: heal, play the sound, show the sparkles.</summary>
        public static void Feed(Controller c, float amount, string id = null)
        {
            // A missing or dead controller gets no heal, no sound and no stars.
            if (c == null || Players.IsDead(c))
            {
                return;
            }

            var health = c.GetComponent<HealthHandler>();
            if (health != null)
            {
                // Clamped at 100: health 80 plus a burger's 40 gives 100, not 120. Without a
                // HealthHandler the sounds and stars still play.
                health.health = Mathf.Min(100f, health.health + amount);
            }

            // Only the pixel-art apple and cookie try the Minecraft bite clips; when none come
            // back, the plain eat sound is used instead.
            var bites = IsPixelFood(id) ? Mc.Sounds("mc_eat") : null;
            if (bites != null)
            {
                // The int overload of Random.Range excludes its upper bound, so any index into
                // bites can be picked.
                Sounds.Play(c, bites[UnityEngine.Random.Range(0, bites.Length)], 1f);
                AudioClip burp = Private.Sound("mc_burp");
                if (burp != null)
                {
                    // Food is a static class and cannot run coroutines itself, so the burp, 0.35 s
                    // after the bite, is scheduled on the persistent Sparkle runner.
                    Sparkle.Runner.StartCoroutine(Later(c, burp, 0.35f));
                }
            }
            else
            {
                Sounds.Play(c, Private.Sound("eat", Snd.Eat), 1f);
            }
            // The heal sound and stars play for every food, whichever eat sound was chosen.
            Sounds.Play(c, Private.Sound("heal", Snd.Heal), 0.8f);
            Sparkle.Play(Players.Center(c));
        }

        private static IEnumerator Later(Controller c, AudioClip clip, float wait)
        {
            yield return new WaitForSeconds(wait);
            // The player may be destroyed during the wait; Unity's overloaded == treats a
            // destroyed object as null.
            if (c != null)
            {
                Sounds.Play(c, clip, 0.9f);
            }
        }

        /// <summary>The apple and the cookie carry the Minecraft artwork.</summary>
        public static bool IsPixelFood(string id)
        {
            // Both the id and the sprite must be present; without the sprite these foods fall back
            // to the ordinary eat sound.
            return (id == "arsenal.apple" && Private.Sprite("apple") != null)
                || (id == "arsenal.cookie" && Private.Sprite("cookie") != null);
        }

        /// <summary>Flat 2D art where there is some; the 3D shapes otherwise.</summary>
        private static void Dress(Transform t, string picture, float height)
        {
            // With no sprite the 3D shape stays visible untouched.
            Texture2D sprite = Private.Sprite(picture);
            if (sprite == null)
            {
                return;
            }
            // apples and cookies are small and flat - a bigger picture so they
            // read in a fight and across the room.
            if (picture == "apple" || picture == "cookie")
            {
                height *= 1.3f;
            }
            // Passing true includes inactive children, so every mesh part is hidden before the
            // billboard is added.
            foreach (MeshRenderer r in t.GetComponentsInChildren<MeshRenderer>(true))
            {
                r.enabled = false;
            }
            Private.Billboard(t, sprite, height, Vector3.zero);
        }

        private struct Item
        {
            public string Name;
            public string Label;
            public float Heal;
            public WeaponModel Look;
        }

        private static readonly Color Bun = new Color(0.85f, 0.6f, 0.3f);
        private static readonly Color Patty = new Color(0.35f, 0.18f, 0.1f);
        private static readonly Color Cheese = new Color(1f, 0.8f, 0.2f);
        private static readonly Color Lettuce = new Color(0.35f, 0.75f, 0.25f);
        private static readonly Color Seed = new Color(0.98f, 0.95f, 0.85f);
        private static readonly Color Dough = new Color(0.82f, 0.6f, 0.35f);
        private static readonly Color Chip = new Color(0.25f, 0.13f, 0.07f);
        private static readonly Color AppleRed = new Color(0.85f, 0.12f, 0.12f);
        private static readonly Color Stem = new Color(0.4f, 0.25f, 0.1f);
        private static readonly Color Leaf = new Color(0.3f, 0.7f, 0.2f);
        private static readonly Color Fried = new Color(0.7f, 0.4f, 0.15f);
        private static readonly Color Bone = new Color(0.95f, 0.93f, 0.85f);

        private static WeaponModel Burger()
        {
            var m = new WeaponModel { Grip = new Vector3(0f, -0.14f, 0f) };
            m.Box(new Vector3(0f, -0.08f, 0f), new Vector3(0.12f, 0.07f, 0.38f), 0f, Bun);      // bun
            m.Box(new Vector3(0f, -0.025f, 0f), new Vector3(0.12f, 0.06f, 0.42f), 0f, Patty);  // patty
            m.Box(new Vector3(0f, 0.01f, 0.02f), new Vector3(0.12f, 0.025f, 0.42f), -4f, Cheese); // cheese tilted
            m.Box(new Vector3(0f, 0.035f, -0.01f), new Vector3(0.12f, 0.03f, 0.44f), 0f, Lettuce);
            m.Box(new Vector3(0f, 0.09f, 0f), new Vector3(0.12f, 0.09f, 0.4f), 0f, Bun);        // top bun
            m.Box(new Vector3(0f, 0.15f, 0f), new Vector3(0.12f, 0.05f, 0.3f), 0f, Bun);        // crown
            m.Box(new Vector3(-0.065f, 0.12f, -0.09f), new Vector3(0.01f, 0.02f, 0.035f), 0f, Seed, false);
            m.Box(new Vector3(-0.065f, 0.15f, 0.04f), new Vector3(0.01f, 0.02f, 0.035f), 0f, Seed, false);
            m.Box(new Vector3(-0.065f, 0.11f, 0.13f), new Vector3(0.01f, 0.02f, 0.035f), 0f, Seed, false);
            return m;
        }

        private static WeaponModel Cookie()
        {
            var m = new WeaponModel { Grip = new Vector3(0f, -0.12f, 0f) };
            m.Disc(Vector3.zero, 0.32f, 0.06f, Dough);
            m.Box(new Vector3(-0.035f, 0.05f, -0.05f), new Vector3(0.01f, 0.05f, 0.05f), 0f, Chip, false);
            m.Box(new Vector3(-0.035f, -0.04f, 0.06f), new Vector3(0.01f, 0.05f, 0.05f), 0f, Chip, false);
            m.Box(new Vector3(-0.035f, 0.07f, 0.08f), new Vector3(0.01f, 0.04f, 0.04f), 0f, Chip, false);
            m.Box(new Vector3(-0.035f, -0.07f, -0.06f), new Vector3(0.01f, 0.04f, 0.04f), 0f, Chip, false);
            m.Box(new Vector3(-0.035f, 0f, 0f), new Vector3(0.01f, 0.04f, 0.04f), 0f, Chip, false);
            return m;
        }

        private static WeaponModel Apple()
        {
            var m = new WeaponModel { Grip = new Vector3(0f, -0.15f, 0f) };
            m.Ball(Vector3.zero, 0.3f, AppleRed);
            m.Box(new Vector3(0f, 0.17f, 0f), new Vector3(0.03f, 0.08f, 0.03f), 8f, Stem);
            m.Box(new Vector3(0f, 0.18f, 0.06f), new Vector3(0.02f, 0.04f, 0.1f), -20f, Leaf);
            return m;
        }

        private static WeaponModel Chicken()
        {
            var m = new WeaponModel { Grip = new Vector3(0f, -0.02f, -0.2f) };
            m.Ball(new Vector3(0f, 0.03f, 0.08f), 0.26f, Fried);   // meaty half
            m.Ball(new Vector3(0f, 0f, 0f), 0.2f, Fried);
            m.Cylinder(new Vector3(0f, -0.03f, -0.14f), 0.06f, 0.2f, 12f, Bone); // bone
            m.Ball(new Vector3(0f, -0.04f, -0.25f), 0.07f, Bone);
            m.Ball(new Vector3(0f, -0.08f, -0.23f), 0.07f, Bone);
            return m;
        }
    }

    /// <summary>Attack to eat the food; it heals the holder and is then gone from the hand.</summary>
    internal sealed class FoodBehaviour : WeaponBehaviour
    {
        private void Awake()
        {
            // Set in Awake so it is already false before the first attack reaches OnAttack.
            CountsAttackAsShot = false;
        }

        public override bool OnAttack()
        {
            Controller c = Owner;
            Fighting f = Fighting;
            if (c == null || f == null)
            {
                return true;
            }
            WeaponInfo info = WeaponRegistry.Of(Weapon);
            // With no registry info the heal falls back to 20 and the id is null, so the plain eat
            // sound plays.
            Food.Feed(c, Food.HealOf(info != null ? info.Id : ""), info != null ? info.Id : null);
            // The disarm is deferred one frame, to after OnAttack has returned, and runs on the
            // shared runner.
            Sparkle.Runner.StartCoroutine(Remove(f, Weapon));
            return true;
        }

        private static IEnumerator Remove(Fighting f, Weapon w)
        {
            yield return null;
            // Only disarms if the same weapon is still held, so a weapon picked up in the meantime
            // is not dropped.
            if (f != null && f.weapon == w)
            {
                f.Dissarm();
            }
        }
    }

    /// <summary>Food thrown along an arc heals whoever it lands on.</summary>
    internal sealed class FoodPickup : MonoBehaviour
    {
        /// <summary>
        /// The default 20 is overwritten by ConfigurePickup for defined foods. Eaten stops later
        /// collisions from feeding again before the deferred Destroy takes effect. ThrownBy and
        /// ThrownAt are set by the Throw postfix and read on collision.
        /// </summary>
        public float Heal = 20f;
        public string Id;
        public bool Eaten;
        public Controller ThrownBy;
        public float ThrownAt;
    }

    [HarmonyLib.HarmonyPatch]
    internal static class ThrownFood
    {
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(WeaponPickUp), "Throw")]
        private static void Thrown(WeaponPickUp __instance, Controller d)
        {
            // Runs after the original Throw; d is recorded as the thrower, and non-food pickups
            // are ignored.
            FoodPickup food = __instance.GetComponent<FoodPickup>();
            if (food == null)
            {
                return;
            }
            food.ThrownBy = d;
            food.ThrownAt = Time.time;
        }

        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(WeaponPickUp), "OnCollisionEnter")]
        private static bool Hit(WeaponPickUp __instance, Collision collision)
        {
            // Harmony prefix: returning true lets the original collision run, false skips it. In
            // network matches thrown food never heals.
            if (MatchmakingHandler.IsNetworkMatch)
            {
                return true;
            }
            var food = __instance.GetComponent<FoodPickup>();
            if (food == null)
            {
                return true;
            }
            if (food.Eaten)
            {
                // Once eaten, the pickup's normal collision handling is skipped until it is
                // destroyed.
                return false;
            }
            // Not thrown, or more than 2.5 s since the throw, means an ordinary pickup collision.
            // Thrown at t = 10, a hit at 12.4 heals but one at 12.6 does not.
            if (food.ThrownBy == null || Time.time - food.ThrownAt > 2.5f)
            {
                return true;
            }
            var part = collision.rigidbody != null ? collision.rigidbody.GetComponent<BodyPart>() : null;
            // Parts flagged isGun never count as a player; the controller is taken from the root
            // of the body part that was hit.
            var who = part != null && !part.isGun ? part.transform.root.GetComponent<Controller>() : null;
            if (who == null)
            {
                // Hitting anything that is not a body part, such as the floor, ends the throw so a
                // later bounce cannot heal; grazing a gun part keeps it live.
                if (collision.rigidbody == null || collision.rigidbody.GetComponent<BodyPart>() == null)
                {
                    food.ThrownBy = null;
                }
                return true;
            }
            // Hitting the thrower or a dead player skips the normal collision but leaves the food
            // live for a later hit.
            if (who == food.ThrownBy || Players.IsDead(who))
            {
                return false;
            }
            // Eaten is set before feeding and destroying, so a second collision this frame returns
            // at the Eaten check.
            food.Eaten = true;
            Food.Feed(who, food.Heal, food.Id);
            UnityEngine.Object.Destroy(__instance.gameObject);
            return false;
        }
    }

    /// <summary>Spins gold stars round whoever just ate.</summary>
    internal sealed class Sparkle : MonoBehaviour
    {
        private static Sparkle runner;

        public static MonoBehaviour Runner
        {
            get
            {
                // Created lazily and kept across scene loads; if it is ever destroyed, Unity's
                // null check makes the next access build a new one.
                if (runner == null)
                {
                    var go = new GameObject("Arsenal Sparkle");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    runner = go.AddComponent<Sparkle>();
                }
                return runner;
            }
        }

        public static void Play(Vector3 at)
        {
            Runner.StartCoroutine(Stars(at));
        }

        private static IEnumerator Stars(Vector3 at)
        {
            Fx.Flash(at, Color.white, 1.6f, 0.2f);
            Blast.Ring(at, 1.3f, Food.Gold, 0.35f);
            // Seven flashes 0.05 s apart, gold on even i (four gold, three white). They are
            // scattered within 0.9 of the centre in the y/z plane and lifted 0.3, with x left
            // unchanged.
            for (int i = 0; i < 7; i++)
            {
                Vector2 a = UnityEngine.Random.insideUnitCircle * 0.9f;
                Fx.Flash(at + new Vector3(0f, a.y + 0.3f, a.x), i % 2 == 0 ? Food.Gold : Color.white,
                    UnityEngine.Random.Range(0.5f, 0.9f), 0.18f);
                yield return new WaitForSeconds(0.05f);
            }
        }
    }
}
