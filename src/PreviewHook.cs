/*
 * Runs only when ARSENAL_BENCH is "1". A persistent object checks for a trigger file every 0.3
 * seconds of real time, deletes it, and starts a coroutine with its two names. The coroutine
 * pauses the game and opens the weapon select. Through reflection on the Weapon Framework page, it
 * then selects and shows the matching category and selects the first matching row. Each lookup
 * that fails logs a warning and stops the coroutine.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Arsenal
{
    // Bench only (ARSENAL_BENCH=1): a trigger file names a category and a weapon,
    // and while paused Weapon Framework's own weapon page is opened and that
    // row selected, so its 3D preview model appears.
    // Trigger: Arsenal-preview.txt in the BepInEx root = "Melee|Starfire Flail".
    internal sealed class PreviewHook : MonoBehaviour
    {
        public static void Install()
        {
            if (System.Environment.GetEnvironmentVariable("ARSENAL_BENCH") != "1") return;
            var go = new GameObject("Arsenal PreviewHook");
            // Kept across scene loads, so polling goes on in every scene.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<PreviewHook>();
        }

        private float checkAt;

        private void Update()
        {
            // Unscaled time keeps the polling running at the same pace whatever Time.timeScale is
            // set to.
            if (Time.unscaledTime < checkAt) return;
            checkAt = Time.unscaledTime + 0.3f;
            var path = Path.Combine(Paths.BepInExRootPath, "Arsenal-preview.txt");
            if (!File.Exists(path)) return;
            var parts = File.ReadAllText(path).Trim().Split('|');
            // Deleted before the text is checked, so each trigger is handled once, even a
            // malformed one.
            File.Delete(path);
            // For example, "Melee|Starfire Flail" gives "Melee" and "Starfire Flail". Text with no
            // '|' is dropped.
            if (parts.Length < 2) return;
            StartCoroutine(Open(parts[0].Trim(), parts[1].Trim()));
        }

        private IEnumerator Open(string category, string weapon)
        {
            var pm = UnityEngine.Object.FindObjectOfType<PauseManager>();
            if (pm == null) { Plugin.Log.LogWarning("Preview: no PauseManager"); yield break; }
            if (!PauseManager.isPaused) pm.Pause();
            // Waits one frame after pausing before the weapon select is opened.
            yield return null;
            pm.OpenWeaponSelect();
            // Realtime waits still run out when game time is scaled down or stopped.
            yield return new WaitForSecondsRealtime(0.6f);
            var pageType = typeof(WeaponFramework.Plugin).Assembly.GetType("WeaponFramework.WeaponPage");
            var page = pageType != null
                ? pageType.GetField("Instance", BindingFlags.Static | BindingFlags.Public).GetValue(null) : null;
            if (page == null) { Plugin.Log.LogWarning("Preview: no weapon page"); yield break; }
            // The fields and methods used below are looked up non-public on the page's base type,
            // not on WeaponPage itself.
            var t = pageType.BaseType;
            const BindingFlags any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
            var cats = (IList)t.GetField("cats", any).GetValue(page);
            var catName = t.GetMethod("CategoryName", any);
            var show = t.GetMethod("Show", any);
            var ci = -1;
            for (var i = 0; i < cats.Count; i++)
            {
                // Each category is compared by the name CategoryName returns for its Index,
                // ignoring case. Show is then given its position ci in the cats list, not that
                // Index.
                var index = (int)cats[i].GetType().GetField("Index").GetValue(cats[i]);
                if (string.Equals((string)catName.Invoke(page, new object[] { index }), category,
                    System.StringComparison.OrdinalIgnoreCase)) { ci = i; break; }
            }
            if (ci < 0) { Plugin.Log.LogWarning("Preview: no category " + category); yield break; }
            // the category button gets the selection, then the category is shown
            var es = System.Type.GetType("UnityEngine.EventSystems.EventSystem, UnityEngine.UI");
            var cur = es.GetProperty("current").GetValue(null, null);
            var select = es.GetMethod("SetSelectedGameObject", new[] { typeof(GameObject) });
            select.Invoke(cur, new object[] { cats[ci].GetType().GetField("Go").GetValue(cats[ci]) });
            show.Invoke(page, new object[] { ci, false });
            yield return new WaitForSecondsRealtime(0.3f);
            // then the row in that category whose name matches
            var seen = new List<string>();
            var rows = (IList)t.GetField("rows", any).GetValue(page);
            var describe = t.GetMethod("Describe", any);
            var realCat = (int)cats[ci].GetType().GetField("Index").GetValue(cats[ci]);
            foreach (var r in rows)
            {
                var index = (int)r.GetType().GetField("Index").GetValue(r);
                // Describe writes the row's name into the third slot of args, which is read back
                // after the call.
                var args = new object[] { realCat, index, null, null };
                describe.Invoke(page, args);
                seen.Add((string)args[2]);
                // only the part of the name before any '<' tag is compared
                var name = (string)args[2] ?? "";
                var tag = name.IndexOf('<');
                if (tag >= 0) name = name.Substring(0, tag);
                // Only the first match is selected. Later rows with the same name are never
                // reached.
                if (string.Equals(name.Trim(), weapon, System.StringComparison.OrdinalIgnoreCase))
                {
                    select.Invoke(cur, new object[] { r.GetType().GetField("Go").GetValue(r) });
                    Plugin.Log.LogInfo("Preview: showing " + category + " / " + weapon);
                    yield break;
                }
            }
            // Every described name is listed, so a misspelled trigger shows what was there to
            // choose.
            Plugin.Log.LogWarning("Preview: no " + weapon + " in " + category + " (" + string.Join(", ", seen.ToArray()) + ")");
        }
    }
}
