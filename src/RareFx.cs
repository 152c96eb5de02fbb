/*
 * Effect helpers built on Fx. Sparks draws short, randomly aimed streaks radiating from a point,
 * and Bloom layers a smaller white flash over a colored one.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    internal static class RareFx
    {
        public static void Sparks(Vector3 at, Color color, int count, float reach, float life = 0.25f, Vector3? bias = null)
        {
            for (int i = 0; i < count; i++)
            {
                float a = Random.Range(0f, Mathf.PI * 2f);
                // Directions lie in the y-z plane, with x fixed at zero.
                var dir = new Vector3(0f, Mathf.Sin(a), Mathf.Cos(a));
                // The bias is added and the sum normalized, which pulls spark directions toward
                // the bias.
                if (bias.HasValue) dir = (dir + bias.Value).normalized;
                float d = reach * Random.Range(0.55f, 1f);
                // Each streak starts 15% of the way out and ends at d, which is 55% to 100% of
                // reach. With d = 0.8 it runs from 0.12 to 0.8.
                Vector3 s = at + dir * d * 0.15f;
                Color c = Color.Lerp(color, Color.white, Random.Range(0f, 0.45f));
                Fx.Line("WF Spark", s, at + dir * d, c, Random.Range(0.03f, 0.06f),
                    life * Random.Range(0.7f, 1.2f), 2.6f, true);
            }
        }

        public static void Bloom(Vector3 at, Color color, float size, float life = 0.3f)
        {
            Fx.Flash(at, color, size, life);
            // The white core is 35% of the size and lasts half as long.
            Fx.Flash(at, Color.white, size * 0.35f, life * 0.5f);
        }
    }
}
