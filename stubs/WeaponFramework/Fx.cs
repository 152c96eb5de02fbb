// Small working replacement for WeaponFramework's effects (Fx): plain short-lived objects, written from its callers.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeaponFramework
{
    public static class Fx
    {
        /// <summary>The x of the front drawing depth (toward the camera, which looks along +x from -x).</summary>
        public const float FrontX = -1f;

        /// <summary>The last camera kick asked for, and when (read by tests; the stand-in camera is not moved).</summary>
        public static Vector3 LastShake;
        public static float LastShakeAt = -1000f;

        private static readonly Dictionary<int, Material> glows = new Dictionary<int, Material>();

        /// <summary>A short glowing flash (a glowing ball) at a point.</summary>
        public static void Flash(Vector3 at, Color color, float size = 0.5f, float life = 0.15f)
        {
            var go = new GameObject("WF Flash");
            go.transform.position = at;
            go.transform.localScale = Vector3.one * Mathf.Max(0.01f, size);
            go.AddComponent<MeshFilter>().sharedMesh = Meshes.Sphere;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Materials.Glow(color, 2f);
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            Object.Destroy(go, Mathf.Max(0.01f, life));
        }

        /// <summary>A short-lived glowing line (a LineRenderer object named name).</summary>
        public static void Line(string name, Vector3 from, Vector3 to, Color color, float width, float life, float glow = 1.5f,
            bool sparks = false)
        {
            var go = new GameObject(string.IsNullOrEmpty(name) ? "WF Line" : name);
            go.transform.position = from;
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.SetPosition(0, from);
            lr.SetPosition(1, to);
            lr.startWidth = width;
            lr.endWidth = width;
            lr.startColor = color;
            lr.endColor = color;
            lr.sharedMaterial = Glow(glow);
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            Object.Destroy(go, Mathf.Max(0.01f, life));
            if (sparks)
                for (int i = 0; i < 3; i++)
                    Flash(Vector3.Lerp(from, to, Random.value), color, width * 2f, life * 0.6f);
        }

        /// <summary>A camera kick (recorded as a short-lived "WF Shake" object).</summary>
        public static void Shake(Vector3 kick)
        {
            LastShake = kick;
            LastShakeAt = Time.time;
            var go = new GameObject("WF Shake");
            go.transform.position = kick;
            Object.Destroy(go, 0.2f);
        }

        /// <summary>The point moved to the front drawing depth (x = FrontX).</summary>
        public static Vector3 Front(Vector3 p) { return new Vector3(FrontX, p.y, p.z); }

        /// <summary>A short arc of light across dir at a point.</summary>
        public static void Slash(Vector3 at, Vector3 dir, Color color, float size, float life)
        {
            dir.x = 0f;
            if (dir.sqrMagnitude < 1e-6f) dir = Vector3.forward;
            dir.Normalize();
            Vector3 prev = Vector3.zero;
            const int n = 6;
            for (int i = 0; i <= n; i++)
            {
                float a = Mathf.Lerp(-60f, 60f, i / (float)n);
                Vector3 p = Front(at + Quaternion.AngleAxis(a, Vector3.right) * dir * size * 0.5f);
                if (i > 0) Line("WF Slash", prev, p, color, 0.06f * size, life, 2f);
                prev = p;
            }
        }

        /// <summary>After-images of a player along an offset: count fading copies of its body parts.</summary>
        public static void Ghosts(Controller who, Vector3 offset, int count, Color color)
        {
            if (who == null || count <= 0) return;
            var parts = new List<Vector3>();
            foreach (BodyPart b in who.GetComponentsInChildren<BodyPart>()) if (b != null) parts.Add(b.transform.position);
            if (parts.Count == 0) parts.Add(who.transform.position);
            for (int k = 1; k <= count; k++)
            {
                Vector3 off = offset * (k / (float)count);
                Color c = color;
                c.a *= 1f - (k - 1) / (float)count * 0.7f;
                foreach (Vector3 p in parts) Flash(p + off, c, 0.22f, 0.12f + 0.05f * k);
            }
        }

        /// <summary>A glow material (for LineRenderer.sharedMaterial) of that intensity.</summary>
        public static Material Glow(float intensity)
        {
            int key = Mathf.RoundToInt(intensity * 100f);
            if (glows.TryGetValue(key, out Material m) && m != null) return m;
            Shader s = null;
            foreach (string n in new[] { "Particles/Alpha Blended", "Sprites/Default", "Unlit/Transparent" })
            {
                try { s = Shader.Find(n); } catch { }
                if (s != null) break;
            }
            m = s != null ? new Material(s) : new Material(Materials.Base);
            m.name = "WF Glow " + intensity.ToString("0.##");
            m.color = Color.white;
            m.SetColor("_EmissionColor", Color.white * intensity);
            glows[key] = m;
            return m;
        }
    }
}
