// Small working replacement for WeaponFramework's model builder (WeaponModel, WeaponModels.Build), written from its callers.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeaponFramework
{
    /// <summary>A weapon look made of simple parts. Every part method returns this model, so calls chain.</summary>
    public class WeaponModel
    {
        internal enum Kind { Box, Ball, Cylinder, Disc, Glow }

        internal sealed class Part
        {
            public Kind Kind;
            public string Name;
            public Vector3 Center;
            public Vector3 Size;
            public float Angle;
            public Color? Color;
            public bool Collide;
            public bool Shadow;
            public bool Hidden;
            public float Bright;
            public string Paint;
        }

        internal readonly List<Part> Parts = new List<Part>();

        /// <summary>Where the hand holds the model (model space): the held weapon's "handPosition".</summary>
        public Vector3 Grip { get; set; }
        /// <summary>The shot origin (model space): the held weapon's "Muzzle". Zero: the front of the model.</summary>
        public Vector3 Muzzle { get; set; }
        /// <summary>Where the other hand goes (model space); kept as an "offHandPosition" child.</summary>
        public Vector3 OffHandGrip { get; set; }
        /// <summary>Size of the pickup's BoxCollider. Zero: the model's bounds.</summary>
        public Vector3 PickupCollider { get; set; }

        private WeaponModel Add(Part p) { Parts.Add(p); return this; }

        public WeaponModel Box(Vector3 center, Vector3 size, float angle = 0f, Color? color = null, bool collide = true,
            bool shadow = false, bool hidden = false)
        {
            return Add(new Part { Kind = Kind.Box, Name = "Box", Center = center, Size = size, Angle = angle, Color = color,
                Collide = collide, Shadow = shadow, Hidden = hidden });
        }

        public WeaponModel Ball(Vector3 center, float size, Color? color = null, bool collide = true, bool shadow = false,
            bool hidden = false)
        {
            return Add(new Part { Kind = Kind.Ball, Name = "Ball", Center = center, Size = Vector3.one * size, Color = color,
                Collide = collide, Shadow = shadow, Hidden = hidden });
        }

        /// <summary>A round rod lying along z at angle 0 (tilted about x by angle); its local up is the long axis.</summary>
        public WeaponModel Cylinder(Vector3 center, float size, float length, float angle = 0f, Color? color = null,
            bool collide = true, bool shadow = false, bool hidden = false)
        {
            return Add(new Part { Kind = Kind.Cylinder, Name = "Cylinder", Center = center, Size = new Vector3(size, length, size),
                Angle = angle, Color = color, Collide = collide, Shadow = shadow, Hidden = hidden });
        }

        /// <summary>A flat round plate facing the camera (its thickness along x).</summary>
        public WeaponModel Disc(Vector3 center, float size, float thickness, Color? color = null, bool collide = true,
            bool shadow = false, bool hidden = false)
        {
            return Add(new Part { Kind = Kind.Disc, Name = "Disc", Center = center, Size = new Vector3(size, thickness, size),
                Color = color, Collide = collide, Shadow = shadow, Hidden = hidden });
        }

        /// <summary>An emissive box (material with _EmissionColor = color * bright).</summary>
        public WeaponModel Glow(Vector3 center, Vector3 size, Color color, float bright = 1.5f, float angle = 0f,
            bool collide = false, bool shadow = false, bool hidden = false)
        {
            return Add(new Part { Kind = Kind.Glow, Name = "Glow", Center = center, Size = size, Angle = angle, Color = color,
                Collide = collide, Shadow = shadow, Hidden = hidden, Bright = bright });
        }

        /// <summary>Gives the last part a named material ("gray", "Explosive", or any loaded material's name).</summary>
        public WeaponModel Paint(string name)
        {
            if (Parts.Count > 0) Parts[Parts.Count - 1].Paint = name;
            return this;
        }

        /// <summary>Names the last part's object.</summary>
        public WeaponModel Named(string name)
        {
            if (Parts.Count > 0 && !string.IsNullOrEmpty(name)) Parts[Parts.Count - 1].Name = name;
            return this;
        }

        /// <summary>Model-space bounds of all parts (rough: rotation ignored for the box extents beyond the largest side).</summary>
        internal Bounds LocalBounds()
        {
            bool any = false;
            Bounds b = new Bounds(Vector3.zero, Vector3.zero);
            foreach (Part p in Parts)
            {
                Vector3 size = p.Size;
                if (p.Kind == Kind.Cylinder) size = Quaternion.Euler(90f + p.Angle, 0f, 0f) * size;
                else if (p.Kind == Kind.Disc) size = new Vector3(p.Size.y, p.Size.x, p.Size.z);
                else if (p.Angle != 0f) size = Quaternion.Euler(p.Angle, 0f, 0f) * size;
                size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
                var pb = new Bounds(p.Center, size);
                if (!any) { b = pb; any = true; } else b.Encapsulate(pb);
            }
            return b;
        }

        /// <summary>The model's front-most point (largest z), used when no Muzzle is given.</summary>
        internal Vector3 FrontPoint()
        {
            if (Parts.Count == 0) return new Vector3(0f, 0f, 0.4f);
            Bounds b = LocalBounds();
            float y = 0f, bestZ = float.MinValue;
            foreach (Part p in Parts)
            {
                float z = p.Center.z + Mathf.Abs(p.Kind == Kind.Cylinder ? p.Size.y : p.Size.z) * 0.5f;
                if (z > bestZ) { bestZ = z; y = p.Center.y; }
            }
            return new Vector3(0f, y, b.max.z);
        }
    }

    public static class WeaponModels
    {
        /// <summary>Builds the model's parts as direct children of parent.</summary>
        public static void Build(Transform parent, WeaponModel model)
        {
            BuildParts(parent, model, true);
        }

        internal static List<GameObject> BuildParts(Transform parent, WeaponModel model, bool colliders)
        {
            var made = new List<GameObject>();
            if (parent == null || model == null) return made;
            foreach (WeaponModel.Part p in model.Parts)
            {
                try { made.Add(BuildPart(parent, p, colliders)); }
                catch (Exception e) { Plugin.LogError("Couldn't build model part " + p.Name + ": " + e.Message); }
            }
            return made;
        }

        private static GameObject BuildPart(Transform parent, WeaponModel.Part p, bool colliders)
        {
            var go = new GameObject(p.Name);
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = p.Center;
            switch (p.Kind)
            {
                case WeaponModel.Kind.Cylinder: go.transform.localRotation = Quaternion.Euler(90f + p.Angle, 0f, 0f); break;
                case WeaponModel.Kind.Disc: go.transform.localRotation = Quaternion.Euler(0f, 0f, 90f); break;
                default: go.transform.localRotation = Quaternion.Euler(p.Angle, 0f, 0f); break;
            }
            go.transform.localScale = p.Size;

            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = p.Kind == WeaponModel.Kind.Ball ? Meshes.Sphere
                : (p.Kind == WeaponModel.Kind.Cylinder || p.Kind == WeaponModel.Kind.Disc) ? Meshes.Cylinder : Meshes.Cube;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Materials.For(p);
            mr.shadowCastingMode = p.Shadow ? ShadowCastingMode.On : ShadowCastingMode.Off;
            mr.receiveShadows = p.Shadow;
            if (p.Hidden) mr.enabled = false;

            if (colliders && p.Collide)
            {
                if (p.Kind == WeaponModel.Kind.Ball) go.AddComponent<SphereCollider>().radius = 0.5f;
                else go.AddComponent<BoxCollider>().size = Vector3.one;
            }
            return go;
        }
    }

    /// <summary>Shared unit meshes: cube (side 1), sphere (diameter 1), cylinder (diameter 1, height 1 along y).</summary>
    internal static class Meshes
    {
        private static Mesh cube, sphere, cylinder;

        public static Mesh Cube { get { return cube != null ? cube : (cube = MakeCube()); } }
        public static Mesh Sphere { get { return sphere != null ? sphere : (sphere = MakeSphere(10, 14)); } }
        public static Mesh Cylinder { get { return cylinder != null ? cylinder : (cylinder = MakeCylinder(16)); } }

        private static Mesh Finish(string name, List<Vector3> v, List<int> t)
        {
            var m = new Mesh { name = name };
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        private static Mesh MakeCube()
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            Vector3[] n = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 f in n)
            {
                Vector3 a = f.y != 0f ? Vector3.right : Vector3.up;
                Vector3 b = Vector3.Cross(f, a);
                int s = v.Count;
                v.Add((f - a - b) * 0.5f); v.Add((f - a + b) * 0.5f); v.Add((f + a + b) * 0.5f); v.Add((f + a - b) * 0.5f);
                t.Add(s); t.Add(s + 1); t.Add(s + 2); t.Add(s); t.Add(s + 2); t.Add(s + 3);
            }
            return Finish("WF Cube", v, t);
        }

        private static Mesh MakeSphere(int rings, int segments)
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            for (int r = 0; r <= rings; r++)
            {
                float th = Mathf.PI * r / rings;
                for (int s = 0; s <= segments; s++)
                {
                    float ph = 2f * Mathf.PI * s / segments;
                    v.Add(new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph)) * 0.5f);
                }
            }
            int w = segments + 1;
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < segments; s++)
                {
                    int a = r * w + s, b = a + w;
                    t.Add(a); t.Add(a + 1); t.Add(b); t.Add(a + 1); t.Add(b + 1); t.Add(b);
                }
            return Finish("WF Sphere", v, t);
        }

        private static Mesh MakeCylinder(int segments)
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            for (int s = 0; s <= segments; s++)
            {
                float ph = 2f * Mathf.PI * s / segments;
                float x = Mathf.Cos(ph) * 0.5f, z = Mathf.Sin(ph) * 0.5f;
                v.Add(new Vector3(x, -0.5f, z)); v.Add(new Vector3(x, 0.5f, z));
            }
            for (int s = 0; s < segments; s++)
            {
                int a = s * 2;
                t.Add(a); t.Add(a + 1); t.Add(a + 2); t.Add(a + 1); t.Add(a + 3); t.Add(a + 2);
            }
            int top = v.Count; v.Add(new Vector3(0f, 0.5f, 0f));
            int bottom = v.Count; v.Add(new Vector3(0f, -0.5f, 0f));
            for (int s = 0; s < segments; s++)
            {
                int a = s * 2;
                t.Add(top); t.Add(a + 3); t.Add(a + 1);
                t.Add(bottom); t.Add(a); t.Add(a + 2);
            }
            return Finish("WF Cylinder", v, t);
        }
    }

    /// <summary>Materials for model parts: the game's "WeaponMaterial" (or a plain one) tinted per colour, named paints, glows.</summary>
    internal static class Materials
    {
        private static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();
        private static Material baseMat;
        internal static readonly Color WeaponColor = new Color(0.13f, 0.13f, 0.14f);

        internal static Shader AnyShader()
        {
            foreach (string n in new[] { "Standard", "Sprites/Default", "Unlit/Color", "Unlit/Transparent", "Particles/Alpha Blended" })
            {
                Shader s = null;
                try { s = Shader.Find(n); } catch { }
                if (s != null) return s;
            }
            return null;
        }

        internal static Material Base
        {
            get
            {
                if (baseMat != null) return baseMat;
                baseMat = Find("WeaponMaterial");
                if (baseMat == null)
                {
                    baseMat = new Material(AnyShader()) { name = "WeaponMaterial" };
                    baseMat.color = WeaponColor;
                }
                return baseMat;
            }
        }

        internal static Material Find(string name)
        {
            try
            {
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                    if (m != null && m.name == name) return m;
            }
            catch { }
            return null;
        }

        public static Material For(WeaponModel.Part p)
        {
            if (!string.IsNullOrEmpty(p.Paint)) return Named(p.Paint);
            if (p.Kind == WeaponModel.Kind.Glow) return Glow(p.Color ?? Color.white, p.Bright);
            if (p.Color == null) return Base;
            return Colored(p.Color.Value);
        }

        public static Material Colored(Color c)
        {
            string key = "c" + c.ToString();
            if (cache.TryGetValue(key, out Material m) && m != null) return m;
            m = new Material(Base) { name = "WF Part" };
            m.color = c;
            cache[key] = m;
            return m;
        }

        public static Material Glow(Color c, float bright)
        {
            string key = "g" + c.ToString() + bright.ToString("0.###");
            if (cache.TryGetValue(key, out Material m) && m != null) return m;
            m = new Material(Base) { name = "WF Glow" };
            m.color = c;
            m.SetColor("_EmissionColor", c * bright);
            cache[key] = m;
            return m;
        }

        public static Material Named(string name)
        {
            string key = "n" + name;
            if (cache.TryGetValue(key, out Material m) && m != null) return m;
            m = Find(name);
            if (m == null)
            {
                m = new Material(Base) { name = name };
                string low = name.ToLowerInvariant();
                if (low == "gray" || low == "grey") m.color = new Color(0.42f, 0.43f, 0.45f);
                else if (low == "explosive") m.color = new Color(0.75f, 0.12f, 0.08f);
                else m.color = new Color(0.5f, 0.5f, 0.5f);
            }
            cache[key] = m;
            return m;
        }
    }
}
