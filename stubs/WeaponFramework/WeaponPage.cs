// Small working replacement for WeaponFramework's weapon page (the pause menu's weapon list with a 3D preview), written from its callers.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace WeaponFramework
{
    /// <summary>The page's plain state: categories (cats), the shown category's weapons (rows), the preview.</summary>
    public abstract class WeaponPageBase : MonoBehaviour
    {
        /// <summary>One button of the page: a category (Index = category number) or a weapon row (Index = game index).</summary>
        internal sealed class Item
        {
            public int Index;
            public GameObject Go;
            public string Title;
        }

        internal const int VanillaCategory = -1;
        internal const int OtherCategory = -2;

        internal List<Item> cats = new List<Item>();
        internal List<Item> rows = new List<Item>();
        /// <summary>Position (in cats) of the category shown, or -1.</summary>
        protected int shown = -1;
        protected GameObject preview;
        protected int previewIndex = -1;
        protected bool open;

        /// <summary>Lists the categories: vanilla weapons first, then the registry's by order; empty ones left out
        /// unless added by a plug-in.</summary>
        protected void BuildCategories()
        {
            foreach (Item i in cats) if (i.Go != null) Destroy(i.Go);
            cats.Clear();
            var list = new List<WeaponCategory>(WeaponRegistry.Categories);
            list.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order) : a.Number.CompareTo(b.Number));
            AddCat(VanillaCategory);
            foreach (WeaponCategory c in list) AddCat(c.Number);
            bool other = false;
            foreach (WeaponInfo w in WeaponRegistry.All) if (WeaponRegistry.Category(w.Category) == null) other = true;
            if (other) AddCat(OtherCategory);
        }

        private void AddCat(int index)
        {
            var go = new GameObject("Category " + CategoryName(index));
            go.transform.SetParent(transform, false);
            cats.Add(new Item { Index = index, Go = go, Title = CategoryName(index) });
        }

        private string CategoryName(int index)
        {
            if (index == VanillaCategory) return "VANILLA";
            if (index == OtherCategory) return "OTHER";
            List<WeaponCategory> all = WeaponRegistry.Categories;
            return index >= 0 && index < all.Count ? all[index].Title : "";
        }

        /// <summary>The game indices of the weapons in a category.</summary>
        internal List<int> WeaponsIn(int category)
        {
            var list = new List<int>();
            if (category == VanillaCategory)
            {
                for (int i = 0; i < Weapons.Held.Count; i++)
                    if (Weapons.Held[i] != null && WeaponRegistry.GetByIndex(i) == null) list.Add(i);
                return list;
            }
            List<WeaponCategory> all = WeaponRegistry.Categories;
            string id = category >= 0 && category < all.Count ? all[category].Id : null;
            foreach (WeaponInfo w in WeaponRegistry.All)
            {
                bool known = WeaponRegistry.Category(w.Category) != null;
                if (category == OtherCategory ? !known : (known && w.Category == id)) list.Add(w.Index);
            }
            return list;
        }

        /// <summary>Shows the category at that position in cats: its weapons become the rows.</summary>
        private void Show(int position, bool instant)
        {
            foreach (Item r in rows) if (r.Go != null) Destroy(r.Go);
            rows.Clear();
            shown = position;
            if (position < 0 || position >= cats.Count) return;
            int cat = cats[position].Index;
            foreach (int index in WeaponsIn(cat))
            {
                Describe(cat, index, out string name, out string _);
                var go = new GameObject("Row " + name);
                go.transform.SetParent(transform, false);
                rows.Add(new Item { Index = index, Go = go, Title = name });
            }
            if (instant && rows.Count > 0) ShowPreview(rows[0].Index);
        }

        /// <summary>The name and description of a weapon (by game index) as the page shows them.</summary>
        private void Describe(int category, int index, out string name, out string description)
        {
            WeaponInfo info = WeaponRegistry.GetByIndex(index);
            if (info != null)
            {
                WeaponDefinition d = info.Definition;
                name = d.DisplayName ?? d.Id;
                var sb = new StringBuilder();
                if (!string.IsNullOrEmpty(d.Description)) sb.Append(d.Description);
                foreach (KeyValuePair<string, string> s in d.Stats)
                {
                    if (sb.Length > 0) sb.Append('\n');
                    sb.Append(s.Key);
                    if (!string.IsNullOrEmpty(s.Value)) sb.Append(": ").Append(s.Value);
                }
                description = sb.ToString();
                return;
            }
            if (index >= 0 && index < Weapons.Held.Count && Weapons.Held[index] != null)
            {
                string n = Weapons.Held[index].name;
                int sp = n.IndexOf(' ');
                name = sp > 0 && int.TryParse(n.Substring(0, sp), out _) ? n.Substring(sp + 1) : n;
                description = "A weapon of the game.";
                return;
            }
            name = "";
            description = "";
        }

        /// <summary>Builds the preview of one weapon: plain copies of its held model's visible meshes.</summary>
        protected void ShowPreview(int index)
        {
            if (index == previewIndex && preview != null) return;
            if (preview != null) Destroy(preview);
            preview = null;
            previewIndex = index;
            if (index < 0 || index >= Weapons.Held.Count || Weapons.Held[index] == null) return;
            GameObject held = Weapons.Held[index];
            preview = new GameObject("WF Preview " + held.name);
            preview.transform.SetParent(transform, false);
            preview.transform.position = new Vector3(Fx.FrontX, 0f, 0f);
            foreach (MeshRenderer r in held.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r == null || !r.enabled || !r.gameObject.activeSelf) continue;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf == null) continue;
                var part = new GameObject(r.name);
                part.transform.SetParent(preview.transform, false);
                part.transform.localPosition = held.transform.InverseTransformPoint(r.transform.position);
                part.transform.localRotation = Quaternion.Inverse(held.transform.rotation) * r.transform.rotation;
                part.transform.localScale = r.transform.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
            }
        }

        /// <summary>The selected row follows the event system's selection (reached by name: UnityEngine.UI is optional).</summary>
        protected GameObject Selected()
        {
            Type es = Type.GetType("UnityEngine.EventSystems.EventSystem, UnityEngine.UI");
            if (es == null) return null;
            PropertyInfo cur = es.GetProperty("current", BindingFlags.Static | BindingFlags.Public);
            object system = cur != null ? cur.GetValue(null, null) : null;
            if (system == null) return null;
            PropertyInfo sel = es.GetProperty("currentSelectedGameObject", BindingFlags.Instance | BindingFlags.Public);
            return sel != null ? sel.GetValue(system, null) as GameObject : null;
        }
    }

    public class WeaponPage : WeaponPageBase
    {
        public static WeaponPage Instance;

        /// <summary>Opens the page (made once, kept across scenes): lists categories and shows the first.</summary>
        internal static WeaponPage Open()
        {
            if (Instance == null)
            {
                var go = new GameObject("WF WeaponPage");
                DontDestroyOnLoad(go);
                Instance = go.AddComponent<WeaponPage>();
            }
            Instance.gameObject.SetActive(true);
            Instance.OpenPage();
            return Instance;
        }

        internal void OpenPage()
        {
            open = true;
            BuildCategories();
            InvokeShow(0);
        }

        internal void Close()
        {
            open = false;
            if (preview != null) Destroy(preview);
            preview = null;
            previewIndex = -1;
        }

        private void InvokeShow(int position)
        {
            MethodInfo m = typeof(WeaponPageBase).GetMethod("Show", BindingFlags.Instance | BindingFlags.NonPublic);
            m.Invoke(this, new object[] { position, false });
        }

        private void Awake() { Instance = this; }

        private void Update()
        {
            if (!open) return;
            if (!PauseManager.isPaused) { Close(); return; }
            GameObject sel = Selected();
            if (sel == null) return;
            foreach (Item r in rows)
                if (r.Go == sel) { ShowPreview(r.Index); return; }
            for (int i = 0; i < cats.Count; i++)
                if (cats[i].Go == sel && shown != i) { InvokeShow(i); return; }
        }

        private void OnDestroy() { if (Instance == this) Instance = null; }
    }

    /// <summary>The game's weapon-select button opens the page.</summary>
    [HarmonyPatch(typeof(PauseManager), "OpenWeaponSelect")]
    internal static class OpenWeaponSelectHook
    {
        private static void Postfix()
        {
            try { WeaponPage.Open(); }
            catch (Exception e) { Plugin.LogError("Couldn't open the weapon page: " + e); }
        }
    }
}
