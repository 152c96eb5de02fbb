// Small working replacement for WeaponFramework's Blast (the game's own explosion, and an expanding ring visual), written from its callers.
using UnityEngine;

namespace WeaponFramework
{
    public static class Blast
    {
        /// <summary>HP per unit of Blast damage: damage 7 means up to 70 HP at the centre.</summary>
        internal const float HpPerUnit = 10f;
        /// <summary>
        /// Blast radius and push are in WF units, scaled so that the Arsenal rocket (1.2, 7, 0.6)
        /// equals the game's own rocket explosion (radius 3, 60-70 HP, force 15).
        /// </summary>
        internal const float RadiusScale = 2.5f;
        internal const float PushScale = 25f;

        /// <summary>The game's explosion at a point, credited to owner.</summary>
        public static void Game(Vector3 at, Controller owner, float radius, float damage, float push)
        {
            Explosion.Explode(at, radius * RadiusScale, damage * HpPerUnit, push * PushScale, owner);
        }

        /// <summary>A ring in the play plane that grows to radius and fades over life seconds.</summary>
        public static void Ring(Vector3 at, float radius, Color color, float life = 0.4f)
        {
            var go = new GameObject("WF Ring");
            go.transform.position = at;
            RingFx fx = go.AddComponent<RingFx>();
            fx.Init(at, radius, color, Mathf.Max(0.02f, life));
        }
    }

    internal sealed class RingFx : MonoBehaviour
    {
        private const int Points = 33;
        private LineRenderer line;
        private Vector3 centre;
        private float radius, life, born;
        private Color color;

        internal void Init(Vector3 at, float r, Color c, float l)
        {
            centre = at;
            centre.x = -0.05f; // just in front of the play plane
            radius = r;
            color = c;
            life = l;
            born = Time.time;
            line = Lines.Make(gameObject, c, Mathf.Clamp(r * 0.08f, 0.03f, 0.25f));
            line.positionCount = Points;
            Draw(0f);
        }

        private void Update()
        {
            float t = (Time.time - born) / life;
            if (t >= 1f) { Destroy(gameObject); return; }
            Draw(t);
        }

        private void Draw(float t)
        {
            if (line == null) return;
            float grow = 1f - (1f - t) * (1f - t);
            float r = Mathf.Lerp(radius * 0.3f, radius, grow);
            for (int i = 0; i < Points; i++)
            {
                float a = i * Mathf.PI * 2f / (Points - 1);
                line.SetPosition(i, centre + new Vector3(0f, Mathf.Sin(a) * r, Mathf.Cos(a) * r));
            }
            Color c = color;
            c.a = color.a * (1f - t);
            line.startColor = c;
            line.endColor = c;
        }
    }
}
