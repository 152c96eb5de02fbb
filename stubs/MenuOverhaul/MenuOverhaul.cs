// Stand-in for the menu plug-in (MenuOverhaul.dll, "stickfight.menuoverhaul"): its two-pane weapon page shows a spinning
// preview copy of the selected weapon's model.
using BepInEx;
using BepInEx.Logging;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace MenuOverhaul
{
    [BepInPlugin("stickfight.menuoverhaul", "MenuOverhaul", "2.0.1")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            GameObject page = new GameObject("TwoPanePage");
            page.transform.SetParent(transform, false);
            TwoPanePage.Current = page.AddComponent<TwoPanePage>();
            Log.LogInfo("Menu Overhaul loaded.");
        }

        // Host call: the weapon page selects a weapon, so its held model (e.g. Weapons.Held[i]) is previewed.
        // Returns the preview's ModelView, or null.
        public static ModelView ShowWeapon(GameObject heldPrefab)
        {
            return TwoPanePage.Current == null ? null : TwoPanePage.Current.ShowModel(heldPrefab);
        }
    }

    public class TwoPanePage : MonoBehaviour
    {
        public static TwoPanePage Current;

        // Where previews are built: far from any level, so they touch nothing.
        public static readonly Vector3 ViewPoint = new Vector3(0f, 500f, 0f);

        public ModelView view;

        private void OnDestroy() { if (Current == this) Current = null; }

        // Builds the preview of source: a copy under a ModelView holder with every behaviour, collider and body stilled,
        // so the copy is only a picture. The previous preview is removed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ModelView ShowModel(GameObject source)
        {
            if (view != null) Destroy(view.gameObject);
            view = null;
            if (source == null) return null;

            GameObject holder = new GameObject("ModelView " + source.name);
            // Built inactive so the copy's scripts never wake up as a live weapon.
            holder.SetActive(false);
            holder.transform.SetParent(transform, false);
            holder.transform.position = ViewPoint;
            Transform spin = new GameObject("Spin").transform;
            spin.SetParent(holder.transform, false);

            GameObject copy = Instantiate(source, spin);
            copy.name = source.name;
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.SetActive(true);
            foreach (Behaviour b in copy.GetComponentsInChildren<Behaviour>(true)) b.enabled = false;
            foreach (Collider c in copy.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            foreach (Rigidbody r in copy.GetComponentsInChildren<Rigidbody>(true)) { r.isKinematic = true; r.useGravity = false; }

            ModelView mv = holder.AddComponent<ModelView>();
            mv.source = source;
            mv.spin = spin;
            mv.model = copy;
            view = mv;
            holder.SetActive(true);
            Plugin.Log?.LogInfo("Previewing " + source.name + ".");
            return mv;
        }
    }

    public class ModelView : MonoBehaviour
    {
        public GameObject source;
        public Transform spin;
        public GameObject model;
        public float degreesPerSecond = 40f;

        // The model turns about y; menus run paused, so unscaled time.
        private void LateUpdate()
        {
            if (spin != null) spin.Rotate(0f, degreesPerSecond * Time.unscaledDeltaTime, 0f, Space.Self);
        }
    }
}
