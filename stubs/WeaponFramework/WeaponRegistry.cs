// Small working replacement for WeaponFramework's registry (WeaponRegistry, WeaponInfo, WeaponDefinition, Stats), written from its callers.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WeaponFramework
{
    /// <summary>Label/value rows shown on the weapon page. Supports <c>Stats.Add(a, b)</c> and <c>Stats = { {a, b} }</c>.</summary>
    public sealed class WeaponStats : IEnumerable<KeyValuePair<string, string>>
    {
        private readonly List<KeyValuePair<string, string>> rows = new List<KeyValuePair<string, string>>();

        public void Add(string label, string value) { rows.Add(new KeyValuePair<string, string>(label ?? "", value ?? "")); }
        public int Count { get { return rows.Count; } }
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() { return rows.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return rows.GetEnumerator(); }
    }

    /// <summary>A new weapon, made from a vanilla weapon (its base) when the registry builds.</summary>
    public class WeaponDefinition
    {
        public WeaponDefinition(string id, string displayName, VanillaWeapon baseWeapon)
        {
            Id = id;
            DisplayName = displayName;
            BaseWeapon = baseWeapon;
        }

        public string Id { get; private set; }
        public string DisplayName { get; set; }
        public VanillaWeapon BaseWeapon { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        /// <summary>Spawn weight: lower is rarer.</summary>
        public int Rarity { get; set; } = 10;
        /// <summary>Shots before empty (the game's Weapon.shotsBeforeReload); 0 keeps the base weapon's.</summary>
        public int Ammo { get; set; }
        /// <summary>Seconds between attacks (Weapon.cd); 0 keeps the base weapon's.</summary>
        public float Cooldown { get; set; }
        /// <summary>Seconds of holding attack until Charge reaches 1; 0 means no charge (attacks on press).</summary>
        public float ChargeTime { get; set; }
        /// <summary>At full charge the stock shot is this many times stronger (0 or 1: no change).</summary>
        public float ChargePower { get; set; }
        public WeaponModel Model { get; set; }
        /// <summary>A WeaponBehaviour subclass added to every instance of the held weapon.</summary>
        public Type Behaviour { get; set; }
        public AudioClip[] ShootSounds { get; set; }
        public AudioClip[] DrawSounds { get; set; }
        public WeaponStats Stats { get; } = new WeaponStats();
        public Action<Weapon> Configure { get; set; }
        public Action<GameObject> ConfigureModel { get; set; }
        public Action<GameObject> ConfigurePickup { get; set; }
    }

    /// <summary>A registered weapon: its id, game index and pickup prefab (set once the registry is ready).</summary>
    public sealed class WeaponInfo
    {
        internal WeaponInfo(WeaponDefinition d) { Definition = d; Id = d.Id; Index = -1; }

        public string Id { get; private set; }
        /// <summary>The game weapon index (Weapons.Held / Weapons.Pickups), -1 until built.</summary>
        public int Index { get; internal set; }
        public GameObject PickupPrefab { get; internal set; }
        public GameObject HeldPrefab { get; internal set; }
        public WeaponDefinition Definition { get; private set; }
        public string Category { get { return Definition.Category; } }
    }

    /// <summary>A weapon-page category.</summary>
    public sealed class WeaponCategory
    {
        public string Id;
        public string Title;
        public int Order;
        public string Description;
        /// <summary>Position of registration (stable id number).</summary>
        public int Number;
    }

    public static class WeaponRegistry
    {
        private static readonly List<WeaponInfo> infos = new List<WeaponInfo>();
        private static readonly Dictionary<string, WeaponInfo> byId = new Dictionary<string, WeaponInfo>(StringComparer.Ordinal);
        private static readonly Dictionary<int, WeaponInfo> byIndex = new Dictionary<int, WeaponInfo>();
        private static readonly List<WeaponCategory> categories = new List<WeaponCategory>();
        private static Action ready;

        static WeaponRegistry()
        {
            AddCategory("pistols", "PISTOLS", 100, "Light one-handed guns.");
            AddCategory("rifles", "RIFLES", 200, "Long guns.");
            AddCategory("shotguns", "SHOTGUNS", 300, "Spread shots at close range.");
            AddCategory("heavy", "HEAVY", 400, "Big guns.");
            AddCategory("explosives", "EXPLOSIVES", 500, "Things that go boom.");
            AddCategory("melee", "MELEE", 600, "Swing it.");
            AddCategory("control", "CONTROL", 700, "Push, pull, stun and trap.");
            AddCategory("gadgets", "GADGETS", 800, "Tools and placed devices.");
            AddCategory("lava", "LAVA", 850, "Fire and molten rock.");
            AddCategory("snake", "SNAKE", 870, "Snakes.");
            AddCategory("party", "PARTY", 900, "Silly weapons.");
            AddCategory("godlike", "GODLIKE", 1000, "Rare and overpowered.");
        }

        /// <summary>True once the definitions have been built into game weapons and Ready has fired.</summary>
        public static bool IsReady { get; private set; }

        /// <summary>Fires once, when loading is over and every index is settled. Late subscribers run at once.</summary>
        public static event Action Ready
        {
            add
            {
                if (value == null) return;
                if (IsReady) { SafeInvoke(value); return; }
                ready += value;
            }
            remove { ready -= value; }
        }

        public static void Add(WeaponDefinition d)
        {
            if (d == null) throw new ArgumentNullException("d");
            if (string.IsNullOrEmpty(d.Id)) throw new ArgumentException("A weapon definition needs an id.");
            if (byId.ContainsKey(d.Id)) throw new ArgumentException("Weapon id already registered: " + d.Id);
            var info = new WeaponInfo(d);
            infos.Add(info);
            byId[d.Id] = info;
            if (IsReady) Build(info); // added late: built at once
        }

        public static WeaponInfo Get(string id)
        {
            if (id == null) return null;
            byId.TryGetValue(id, out WeaponInfo i);
            return i;
        }

        public static WeaponInfo GetByIndex(int index)
        {
            byIndex.TryGetValue(index, out WeaponInfo i);
            return i;
        }

        /// <summary>The registry entry of a game weapon (held instance or prefab), null for vanilla or unknown.</summary>
        public static WeaponInfo Of(Weapon w)
        {
            if (w == null) return null;
            WeaponTag tag = w.GetComponent<WeaponTag>();
            if (tag != null) return GetByIndex(tag.Index);
            return null;
        }

        public static IEnumerable<WeaponInfo> All
        {
            get
            {
                var list = new List<WeaponInfo>();
                foreach (WeaponInfo i in infos) if (i.Index >= 0) list.Add(i);
                return list;
            }
        }

        public static void AddCategory(string id, string title, int order, string description)
        {
            if (string.IsNullOrEmpty(id)) return;
            WeaponCategory c = categories.Find(x => x.Id == id);
            if (c == null) { c = new WeaponCategory { Id = id, Number = categories.Count }; categories.Add(c); }
            c.Title = string.IsNullOrEmpty(title) ? id.ToUpperInvariant() : title;
            c.Order = order;
            c.Description = description ?? "";
        }

        /// <summary>Categories in registration order (Number == position).</summary>
        internal static List<WeaponCategory> Categories { get { return categories; } }

        internal static WeaponCategory Category(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            return categories.Find(x => x.Id == id);
        }

        /// <summary>Builds every definition added so far into a game weapon, then fires Ready (once).</summary>
        internal static void BuildAllAndFireReady()
        {
            if (IsReady) return;
            foreach (WeaponInfo info in infos.ToArray()) Build(info);
            IsReady = true;
            Action a = ready;
            ready = null;
            if (a != null)
                foreach (Delegate d in a.GetInvocationList()) SafeInvoke((Action)d);
        }

        private static void Build(WeaponInfo info)
        {
            if (info.Index >= 0) return;
            try
            {
                WeaponBuilder.Build(info);
                byIndex[info.Index] = info;
            }
            catch (Exception e)
            {
                info.Index = -1;
                Plugin.LogError("Couldn't build weapon " + info.Id + ": " + e);
            }
        }

        private static void SafeInvoke(Action a)
        {
            try { a(); }
            catch (Exception e) { Plugin.LogError("A WeaponRegistry.Ready handler failed: " + e); }
        }
    }

    /// <summary>Marks a held weapon or pickup made by WeaponFramework with its game index.</summary>
    public sealed class WeaponTag : MonoBehaviour
    {
        public int Index = -1;
    }

    /// <summary>Turns a definition into a game weapon: held prefab + pickup prefab appended to Weapons.Held / Weapons.Pickups.</summary>
    internal static class WeaponBuilder
    {
        private static readonly string[] Keep = { "handPosition", "Muzzle", "LaserSight" };

        internal static void Build(WeaponInfo info)
        {
            WeaponDefinition d = info.Definition;
            int baseIndex = Vanilla.Index(d.BaseWeapon);
            if (baseIndex < 0 || baseIndex >= Weapons.Held.Count || Weapons.Held[baseIndex] == null)
                throw new InvalidOperationException("no vanilla weapon " + d.BaseWeapon + " (index " + baseIndex + ")");
            int index = Weapons.Held.Count;
            string name = index + " " + (d.DisplayName ?? d.Id);

            // The held weapon.
            GameObject held = AssetCopy(Weapons.Held[baseIndex], name);
            held.AddComponent<WeaponTag>().Index = index;
            if (d.Model != null) Dress(held, d.Model, false);
            Weapon w = held.GetComponent<Weapon>();
            if (w != null)
            {
                if (d.Ammo > 0) w.shotsBeforeReload = d.Ammo;
                if (d.Cooldown > 0f) w.cd = d.Cooldown;
                if (d.ShootSounds != null) w.clips = d.ShootSounds;
                if (d.Configure != null) d.Configure(w);
            }
            if (d.ConfigureModel != null) d.ConfigureModel(held);
            if (d.Behaviour != null)
            {
                if (!typeof(WeaponBehaviour).IsAssignableFrom(d.Behaviour) || d.Behaviour.IsAbstract)
                    throw new InvalidOperationException(d.Behaviour + " is not a concrete WeaponBehaviour");
                held.AddComponent(d.Behaviour);
            }

            // Its pickup.
            GameObject pickup = null;
            int basePickup = baseIndex < Weapons.Pickups.Count ? baseIndex : -1;
            if (basePickup >= 0 && Weapons.Pickups[basePickup] != null)
            {
                pickup = AssetCopy(Weapons.Pickups[basePickup], d.DisplayName ?? d.Id);
                WeaponPickUp wp = pickup.GetComponent<WeaponPickUp>();
                if (wp != null) wp.id = index;
                pickup.AddComponent<WeaponTag>().Index = index;
                if (d.Model != null) DressPickup(pickup, d.Model);
                pickup.AddComponent<PickupHook>().Index = index;
            }

            // Appended together, so Held and Pickups stay index-aligned.
            while (Weapons.Pickups.Count < Weapons.Held.Count) Weapons.Pickups.Add(null);
            Weapons.Held.Add(held);
            Weapons.Pickups.Add(pickup);
            info.Index = index;
            info.HeldPrefab = held;
            info.PickupPrefab = pickup;
        }

        /// <summary>An asset copy (Resources.MakeAsset) of an asset: copied while the source is inactive, so no
        /// message runs on the copy.</summary>
        internal static GameObject AssetCopy(GameObject source, string name)
        {
            bool was = source.activeSelf;
            GameObject copy;
            source.SetActive(false);
            try { copy = UnityEngine.Object.Instantiate(source); }
            finally { source.SetActive(was); }
            Resources.MakeAsset(copy);
            copy.name = name;
            copy.SetActive(was);
            return copy;
        }

        private static bool IsKept(Transform t, Transform root)
        {
            for (Transform x = t; x != null && x != root; x = x.parent)
                foreach (string k in Keep) if (x.name == k) return true;
            return false;
        }

        private static bool HoldsKept(Transform t)
        {
            foreach (Transform x in t.GetComponentsInChildren<Transform>(true))
                foreach (string k in Keep) if (x.name == k) return true;
            return false;
        }

        /// <summary>Removes the base look: renderers (and, when asked, the children's colliders) outside
        /// handPosition/Muzzle/LaserSight, and look-only children (nothing but meshes, renderers and colliders).
        /// The root's own collider (the game's) stays.</summary>
        internal static void StripLook(GameObject root, bool colliders)
        {
            var gone = new HashSet<GameObject>();
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || IsKept(r.transform, root.transform)) continue;
                if (r.gameObject != root && !HoldsKept(r.transform)) gone.Add(r.gameObject);
                else { r.enabled = false; UnityEngine.Object.Destroy(r); }
            }
            if (colliders)
                foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
                {
                    if (c == null || c.gameObject == root || IsKept(c.transform, root.transform) || gone.Contains(c.gameObject)) continue;
                    if (!HoldsKept(c.transform)) gone.Add(c.gameObject);
                    else { c.enabled = false; UnityEngine.Object.Destroy(c); }
                }
            for (int i = 0; i < root.transform.childCount; i++)
            {
                Transform t = root.transform.GetChild(i);
                if (IsKept(t, root.transform) || HoldsKept(t) || gone.Contains(t.gameObject)) continue;
                if (LookOnly(t)) gone.Add(t.gameObject);
            }
            foreach (GameObject g in gone)
            {
                g.SetActive(false);
                g.name = "WF removed";
                UnityEngine.Object.Destroy(g);
            }
        }

        private static bool LookOnly(Transform t)
        {
            foreach (Component c in t.GetComponentsInChildren<Component>(true))
                if (!(c is Transform || c is Renderer || c is MeshFilter || c is Collider)) return false;
            return true;
        }

        private static Transform Child(Transform root, string name)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) if (t.name == name) return t;
            return null;
        }

        /// <summary>Puts the model on a held weapon: parts as direct children; handPosition at Grip; Muzzle at Muzzle.</summary>
        internal static void Dress(GameObject held, WeaponModel model, bool keepColliders)
        {
            bool solid = model.Parts.Exists(p => p.Collide);
            StripLook(held, solid && !keepColliders);
            WeaponModels.BuildParts(held.transform, model, true);

            Transform hand = Child(held.transform, "handPosition");
            if (hand == null) { hand = new GameObject("handPosition").transform; hand.SetParent(held.transform, false); }
            hand.localPosition = model.Grip;

            Transform muzzle = Child(held.transform, "Muzzle");
            if (muzzle == null) { muzzle = new GameObject("Muzzle").transform; muzzle.SetParent(held.transform, false); }
            muzzle.localPosition = model.Muzzle != Vector3.zero ? model.Muzzle : model.FrontPoint();

            if (model.OffHandGrip != Vector3.zero)
            {
                Transform off = Child(held.transform, "offHandPosition");
                if (off == null) { off = new GameObject("offHandPosition").transform; off.SetParent(held.transform, false); }
                off.localPosition = model.OffHandGrip;
            }
        }

        /// <summary>Rebuilds a pickup's look from the model, centred, and sizes its BoxCollider.</summary>
        internal static void DressPickup(GameObject pickup, WeaponModel model)
        {
            BoxCollider box = pickup.GetComponent<BoxCollider>();
            // The root's own collider stays; the look's are removed.
            foreach (Collider c in pickup.GetComponentsInChildren<Collider>(true))
                if (c != null && c.gameObject != pickup) { c.enabled = false; UnityEngine.Object.Destroy(c); }
            StripLook(pickup, false);
            Bounds b = model.LocalBounds();
            var look = new GameObject("Model");
            look.layer = pickup.layer;
            look.transform.SetParent(pickup.transform, false);
            look.transform.localPosition = -b.center;
            WeaponModels.BuildParts(look.transform, model, false);
            if (box != null)
            {
                Vector3 size = model.PickupCollider != Vector3.zero ? model.PickupCollider : b.size;
                box.size = Vector3.Max(size, new Vector3(0.1f, 0.1f, 0.1f));
                box.center = Vector3.zero;
            }
        }
    }

    /// <summary>On a WF pickup prefab: runs the definition's ConfigurePickup on each pickup as it is made
    /// (Awake runs inside Instantiate, so also inside Fighting.DropWeapon / ThrowWeapon).</summary>
    public sealed class PickupHook : MonoBehaviour
    {
        public int Index = -1;

        private void Awake()
        {
            WeaponInfo info = WeaponRegistry.GetByIndex(Index);
            if (info == null || info.Definition.ConfigurePickup == null) return;
            try { info.Definition.ConfigurePickup(gameObject); }
            catch (Exception e) { Plugin.LogError("ConfigurePickup of " + info.Id + " failed: " + e); }
        }
    }
}
