// Small working replacement for WeaponFramework's look helpers (Looks.Tint), written from its callers.
using UnityEngine;

namespace WeaponFramework
{
    public static class Looks
    {
        /// <summary>Tints every renderer under go toward color by amount (0..1), on per-object material copies
        /// left in sharedMaterial(s).</summary>
        public static void Tint(GameObject go, Color color, float amount)
        {
            if (go == null) return;
            amount = Mathf.Clamp01(amount);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                Material[] mats = r.sharedMaterials;
                if (mats == null || mats.Length == 0) continue;
                var copies = new Material[mats.Length];
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null) { copies[i] = null; continue; }
                    var c = new Material(m) { name = m.name + " (WF tint)" };
                    Color baseColor = c.color;
                    Color t = Color.Lerp(baseColor, color, amount);
                    t.a = baseColor.a;
                    c.color = t;
                    copies[i] = c;
                }
                r.sharedMaterials = copies;
            }
        }
    }
}
