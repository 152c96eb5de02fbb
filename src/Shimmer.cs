using UnityEngine;
using WeaponFramework;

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
            this.parts = this.GetComponentsInChildren<MeshRenderer>(true);
            this.mats = new Material[this.parts.Length];
            this.baseColors = new Color[this.parts.Length];
            this.along = new float[this.parts.Length];
            for (int i = 0; i < this.parts.Length; i++)
            {
                // Renderers without a colour property keep their shared material and get a null
                // slot, which Update skips.
                if (this.parts[i].sharedMaterial == null || !this.parts[i].sharedMaterial.HasProperty("_Color")) continue;
                // A copy, so tinting one model never changes every object sharing that material.
                this.mats[i] = new Material(this.parts[i].sharedMaterial);
                this.parts[i].sharedMaterial = this.mats[i];
                this.baseColors[i] = this.mats[i].color;
            }
        }

        private void Update()
        {
            // Along the model's length, in its own space, so a pickup spinning doesn't smear it.
            for (int i = 0; i < this.parts.Length; i++)
            {
                if (this.mats[i] == null) continue;
                // Recomputed each frame since renderer bounds follow the moving parts.
                this.along[i] = this.transform.InverseTransformPoint(this.parts[i].bounds.center).y;
                float s = Mathf.Sin(Time.time * 3.2f - this.along[i] * 4f);
                // Cubing keeps the sign, so the negative half of the wave clamps to zero; only the
                // top part of each cycle lights up.
                float bright = Mathf.Clamp01(s * s * s);            // spend most of the time dark
                // Brightness is held to 85% so the base colour always shows through.
                this.mats[i].color = Color.Lerp(this.baseColors[i], EnchantedBow.Shine, bright * 0.85f);
            }
        }

        private void OnDestroy()
        {
            // The private copies are this component's own, so they go with it.
            if (this.mats == null) return;
            foreach (Material m in this.mats) if (m != null) Destroy(m);
        }
    }
}
