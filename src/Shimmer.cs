using UnityEngine;

namespace Arsenal
{
    // Sweeps a bright band along the model, per renderer, on a private copy of each material.
    internal sealed class Shimmer : MonoBehaviour
    {
        private Renderer[] parts;
        private Material[] mats;
        private Color[] baseColors;
        private float[] along;

        private void Start()
        {
            parts = GetComponentsInChildren<MeshRenderer>(true);
            mats = new Material[parts.Length];
            baseColors = new Color[parts.Length];
            along = new float[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                // Renderers without a colour property keep their shared material and get a null
                // slot, which Update skips.
                if (parts[i].sharedMaterial == null || !parts[i].sharedMaterial.HasProperty("_Color")) continue;
                // A copy, so tinting one model never changes every object sharing that material.
                mats[i] = new Material(parts[i].sharedMaterial);
                parts[i].sharedMaterial = mats[i];
                baseColors[i] = mats[i].color;
            }
        }

        private void Update()
        {
            // Along the model's length, in its own space, so a pickup spinning doesn't smear it.
            for (int i = 0; i < parts.Length; i++)
            {
                if (mats[i] == null) continue;
                // Recomputed each frame since renderer bounds follow the moving parts.
                along[i] = transform.InverseTransformPoint(parts[i].bounds.center).y;
                float s = Mathf.Sin(Time.time * 3.2f - along[i] * 4f);
                // Cubing keeps the sign, so the negative half of the wave clamps to zero; only the
                // top part of each cycle lights up.
                float bright = Mathf.Clamp01(s * s * s);            // spend most of the time dark
                // Brightness is held to 85% so the base colour always shows through.
                mats[i].color = Color.Lerp(baseColors[i], EnchantedBow.Shine, bright * 0.85f);
            }
        }

        private void OnDestroy()
        {
            // The private copies are this component's own, so they go with it.
            if (mats == null) return;
            foreach (Material m in mats) if (m != null) Destroy(m);
        }
    }
}
