/*
 * Defines a pistol that fires a small crate model. When the shot hits anything, BoxGun.Spawn
 * places a copy of a crate prefab, found among the loaded assets, near the impact. The Crate
 * property looks the prefab up once and caches the result, even when the lookup fails. Spawn keeps
 * everything on the x = 0 plane and uses Blocked to probe up to nine candidate spots before
 * instantiating. MiniCrate draws both the crate on the gun and the flying shot.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // Box Gun.
    // Fires a mini crate; where it lands, the game's own crate appears.
    internal static class BoxGun
    {
        public const string Id = "arsenal.boxgun";
        public const float Speed = 24f;
        public const float Size = 1.49f;

        private static GameObject crate;
        private static bool looked;
        /// <summary>
        /// Scans all loaded GameObjects once; the looked flag prevents a rescan even when nothing
        /// was found. A candidate must not belong to a valid scene and must carry a Rigidbody and a
        /// BoxCollider. An exact "CRATE" wins at once; otherwise the first "Crate" seen is used.
        /// </summary>
        public static GameObject Crate
        {
            get
            {
                if (crate != null || looked) { return crate; }
                looked = true;
                GameObject fallback = null;
                foreach (GameObject o in Resources.FindObjectsOfTypeAll<GameObject>())
                {
                    if (o.scene.IsValid() || o.GetComponent<Rigidbody>() == null || o.GetComponent<BoxCollider>() == null) { continue; }
                    if (o.name == "CRATE") { crate = o; break; }
                    if (o.name == "Crate" && fallback == null) { fallback = o; }
                }
                if (crate == null) { crate = fallback; }
                Plugin.Log.LogInfo(crate != null ? "Box Gun uses the game's '" + crate.name + "' crate." : "Box Gun: no crate prefab found.");
                return crate;
            }
        }

        public static readonly Color Wood = new Color(0.66f, 0.50f, 0.26f);
        public static readonly Color DarkWood = new Color(0.34f, 0.24f, 0.12f);

        // a small crate: dark body, edge planks and a diagonal brace on both sides
        public static WeaponModel MiniCrate(WeaponModel m, Vector3 c, float size, bool solid)
        {
            // With size 0.2: half is 0.1, plank 0.03 and edge 0.085. Plank centres therefore sit
            // 0.085 from the middle, and their outer edges at 0.1, flush with the body.
            float half = size * 0.5f;     // half-size
            float plank = size * 0.15f;   // plank depth
            float edge = half - plank / 2f;

            // Body thickness on x is half the size, so the side planks at ±(half/2 + small offset)
            // sit just outside its faces.
            m.Box(c, new Vector3(half, size, size), 0f, DarkWood, solid);
            for (int sx = -1; sx <= 1; sx += 2)
            {
                float fx = c.x + sx * (half / 2f + 0.006f);
                // The brace sits 0.002 closer to the body than the edge planks, so the two layers
                // never share a plane.
                float fx2 = c.x + sx * (half / 2f + 0.004f);
                m.Box(new Vector3(fx, c.y + edge, c.z), new Vector3(0.012f, plank, size), 0f, Wood, false);   // top and bottom planks
                m.Box(new Vector3(fx, c.y - edge, c.z), new Vector3(0.012f, plank, size), 0f, Wood, false);
                m.Box(new Vector3(fx, c.y, c.z + edge), new Vector3(0.012f, size, plank), 0f, Wood, false);   // end planks
                m.Box(new Vector3(fx, c.y, c.z - edge), new Vector3(0.012f, size, plank), 0f, Wood, false);
                // The brace is turned 45° and lengthened by about √2 to span the square inside the
                // planks. At size 0.2 that is 0.14 × 1.414 ≈ 0.198.
                m.Box(new Vector3(fx2, c.y, c.z), new Vector3(0.008f, (size - 2f * plank) * 1.414f, plank), 45f, Wood, false);
            }
            return m;
        }

        public static WeaponDefinition Define()
        {
            // pistol body with a small crate on top
            WeaponModel model = new WeaponModel { Grip = new Vector3(0f, -0.10f, -0.10f), Muzzle = new Vector3(0f, 0.04f, 0.42f) };
            model.Box(new Vector3(0f, -0.118f, -0.117f), new Vector3(0.08f, 0.225f, 0.1f), 12f);  // grip
            model.Box(new Vector3(0f, 0.03f, 0.02f), new Vector3(0.1f, 0.12f, 0.42f));            // barrel
            model.Box(new Vector3(0f, 0.034f, 0.245f), new Vector3(0.12f, 0.212f, 0.03f)).Paint("gray");
            model.Box(new Vector3(0f, 0.125f, 0.311f), new Vector3(0.12f, 0.03f, 0.187f)).Paint("gray");
            model.Box(new Vector3(0f, -0.045f, 0.311f), new Vector3(0.12f, 0.03f, 0.187f)).Paint("gray");
            model.Box(new Vector3(0f, 0.101f, -0.02f), new Vector3(0.07f, 0.047f, 0.1f)).Paint("gray"); // sight
            MiniCrate(model, new Vector3(0f, 0.225f, -0.02f), 0.2f, true);

            WeaponDefinition def = new WeaponDefinition(Id, "BOX GUN", VanillaWeapon.Pistol)
            {
                Category = "party",
                Description = "Shoots crates. A crate appears where the shot lands.",
            };
            def.Stats.Add("DAMAGE", "");
            def.Stats.Add("AMMO", "8");
            def.Stats.Add("RECOIL", "");
            def.Rarity = 5;
            def.Ammo = 8;
            def.Cooldown = 0.35f;
            def.Model = model;
            def.Behaviour = typeof(BoxGunBehaviour);
            return def;
        }

        // Put a crate at a world impact point, trying a few spots until one is free.
        public static bool Spawn(Controller owner, Vector3 at, Vector3 away)
        {
            GameObject prefab = Crate;
            if (prefab == null) { return false; }
            at.x = 0f;
            away.x = 0f;
            // A zero direction, such as a player hit with no in-plane velocity, falls back to
            // straight up.
            if (away.sqrMagnitude < 0.0001f) { away = Vector3.up; }
            away.Normalize();

            Vector3 halfExtents = Vector3.one * 0.7152f;
            // Fallback if every trial is blocked: the crate still spawns at the first trial spot.
            Vector3 spot = at + away * 0.77f;
            bool found = false;
            // Tries away, then up, then the diagonal between them, each at 0.77, 1.10 and 1.50
            // from the impact. The first box that Blocked reports free is used.
            float[] distances = new float[] { 0.77f, 1.10f, 1.50f };
            Vector3[] moves = new Vector3[] { away, Vector3.up, (away + Vector3.up).normalized };
            foreach (Vector3 move in moves)
            {
                foreach (float distance in distances)
                {
                    Vector3 trial = at + move * distance;
                    if (!Blocked(trial, halfExtents)) { spot = trial; found = true; break; }
                }
                if (found) { break; }
            }

            GameObject obj = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.identity);
            obj.name = "Arsenal crate";
            obj.SetActive(true);
            // Removes every component named NetworkComponentTAG, including those on inactive
            // children.
            foreach (MonoBehaviour mb in obj.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb != null && mb.GetType().Name == "NetworkComponentTAG") { UnityEngine.Object.Destroy(mb); }
            }
            // RemoveOnLevelChange is added only if the prefab does not already carry it.
            if (obj.GetComponent<RemoveOnLevelChange>() == null) { obj.AddComponent<RemoveOnLevelChange>(); }
            Rigidbody rb = obj.GetComponent<Rigidbody>();
            if (rb != null)
            {
                // Forces the copy to be a dynamic body at rest, whatever state the prefab's
                // Rigidbody was in.
                rb.isKinematic = false;
                rb.velocity = Vector3.zero;
                rb.WakeUp();
            }
            Fx.Flash(spot, Color.white, 1.4f, 0.15f);
            Blast.Ring(spot, 1.3f, Wood, 0.25f);
            if (owner != null) { Sounds.Play(owner, Snd.Thunk, 0.9f); }
            // Returns false only when no crate prefab exists; a crowded spot still gets a crate.
            return true;
        }

        private static bool Blocked(Vector3 c, Vector3 half)
        {
            // Every layer is tested and triggers are ignored. Colliders whose Rigidbody belongs to
            // a player (Controller on the root), a weapon pickup or a Weapon are skipped. Any
            // other overlap blocks the spot, including static geometry with no Rigidbody.
            foreach (Collider col in Physics.OverlapBox(c, half, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore))
            {
                Rigidbody rb = col.attachedRigidbody;
                if (rb != null && (rb.transform.root.GetComponent<Controller>() != null
                    || rb.GetComponentInParent<WeaponPickUp>() != null || rb.GetComponent<Weapon>() != null)) { continue; }
                return true;
            }
            return false;
        }
    }

    internal sealed class BoxGunBehaviour : WeaponBehaviour
    {
        private void Awake() { CountsAttackAsShot = false; }

        public override bool OnAttack()
        {
            // mini crate in flight, landing as the game's crate
            WeaponModel flying = BoxGun.MiniCrate(new WeaponModel(), Vector3.zero, 0.2f, false);
            // Adds 2 units/s upward to the aimed velocity, so the low-gravity shot follows an arc.
            BoxShot shot = Projectile.Fire<BoxShot>(Owner, Muzzle, Aim * BoxGun.Speed + Vector3.up * 2f,
                flying, BoxGun.Wood, 0.05f, 0.18f);
            shot.Gravity = 1f;            // thrown fast, arcs fairly flat
            shot.Damage = 0f;             // the shot itself does no damage
            shot.Push = 0f;
            shot.Blockable = false;
            shot.Life = 3f;

            Fx.Flash(Muzzle, BoxGun.Wood, 0.7f, 0.1f);
            Sounds.Play(Owner, Snd.Pop, 0.9f);
            // The behaviour spends ammo here itself.
            UseAmmo();
            return true;
        }
    }

    internal sealed class BoxShot : Projectile
    {
        /// <summary>
        /// Walls and physics objects both land the crate at the hit point, pushed away along the
        /// surface normal.
        /// </summary>
        protected override void OnHitWall(RaycastHit h) { Land(h.point, h.normal); }

        protected override void OnHitObject(Rigidbody rb, RaycastHit h) { Land(h.point, h.normal); }

        protected override void OnHitPlayer(PlayerHit h)
        {
            if (Dead) { return; }
            // Flattening to the plane means both the nudge and the landing offset ignore x.
            Vector3 carry = Velocity; carry.x = 0f;   // local to the crate's movement plane
            if (carry.sqrMagnitude > 0.0001f) { Moves.Push(h.Victim, carry.normalized * 3f); }
            // Lands 0.4 back along the flight path from the player, using the reverse of the
            // motion as the away direction. If carry is zero, both terms vanish and Spawn falls
            // back to up.
            Land(h.Point - carry.normalized * 0.4f, -carry);
        }

        private void Land(Vector3 at, Vector3 normal)
        {
            // This guard keeps one shot from spawning more than one crate.
            if (Dead) { return; }
            // A failed spawn (no prefab) still shows a small flash, and the shot ends either way.
            if (!BoxGun.Spawn(Owner, at, normal))
            {
                Fx.Flash(at, BoxGun.Wood, 0.6f, 0.12f);
            }
            Die();
        }
    }
}
