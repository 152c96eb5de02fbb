// Stand-in for the Unity engine (UnityEngine.dll): renderers, meshes, materials, shaders, textures, curves; plain, stores state, draws nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        bool m_Enabled = true;
        // Arrays are never written in place, so copies made by Instantiate may share them.
        Material[] m_Materials = new Material[0];

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                var a = m_Materials.Length > 0 ? (Material[])m_Materials.Clone() : new Material[1];
                a[0] = value;
                m_Materials = a;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        // The first get makes a copy owned by this renderer and puts it in place of the shared one.
        public Material material
        {
            get
            {
                if (m_Materials.Length == 0 || m_Materials[0] == null) return null;
                var a = (Material[])m_Materials.Clone();
                a[0] = Instanced(a[0]);
                m_Materials = a;
                return a[0];
            }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                var a = (Material[])m_Materials.Clone();
                for (int i = 0; i < a.Length; i++) if (a[i] != null) a[i] = Instanced(a[i]);
                m_Materials = a;
                return (Material[])a.Clone();
            }
            set => sharedMaterials = value;
        }

        Material Instanced(Material m)
        {
            if (m.instanceOwnerId == GetInstanceID()) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            copy.instanceOwnerId = GetInstanceID();
            return copy;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Transform t = transform;
                Vector3 o = t.TransformPoint(Vector3.zero);
                Vector3 x = t.TransformPoint(Vector3.right) - o, y = t.TransformPoint(Vector3.up) - o, z = t.TransformPoint(Vector3.forward) - o;
                return new Matrix4x4(new Vector4(x.x, x.y, x.z, 0f), new Vector4(y.x, y.y, y.z, 0f), new Vector4(z.x, z.y, z.z, 0f), new Vector4(o.x, o.y, o.z, 1f));
            }
        }

        // World-space box: the object's mesh bounds (MeshFilter) carried to the world, else a point at the transform.
        public virtual Bounds bounds
        {
            get
            {
                MeshFilter mf = GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null) return WorldBox(mf.sharedMesh.bounds);
                return new Bounds(transform.position, Vector3.zero);
            }
        }

        internal Bounds WorldBox(Bounds local)
        {
            Vector3 c = local.center, e = local.extents;
            Bounds b = new Bounds(transform.TransformPoint(c - e), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
                b.Encapsulate(transform.TransformPoint(c + corner));
            }
            return b;
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class SpriteRenderer : Renderer { }
    public class TrailRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        // Never written in place (see Renderer).
        Vector3[] m_Positions = new Vector3[0];
        AnimationCurve m_Width = new AnimationCurve(new Keyframe(0f, 1f));
        Gradient m_Colors = new Gradient();

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        public int positionCount
        {
            get => m_Positions.Length;
            set
            {
                if (value < 0) value = 0;
                var a = new Vector3[value];
                Array.Copy(m_Positions, a, Math.Min(value, m_Positions.Length));
                m_Positions = a;
            }
        }

        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= m_Positions.Length) throw new IndexOutOfRangeException("LineRenderer.GetPosition index out of bounds!");
            return m_Positions[index];
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length) throw new IndexOutOfRangeException("LineRenderer.SetPosition index out of bounds!");
            var a = (Vector3[])m_Positions.Clone();
            a[index] = position;
            m_Positions = a;
        }
        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, m_Positions.Length);
            Array.Copy(m_Positions, positions, n);
            return n;
        }
        // Writes the first positionCount entries (the count is not changed), as Unity does.
        public void SetPositions(Vector3[] positions)
        {
            var a = (Vector3[])m_Positions.Clone();
            Array.Copy(positions, a, Math.Min(positions.Length, a.Length));
            m_Positions = a;
        }

        public AnimationCurve widthCurve
        {
            get => new AnimationCurve(m_Width.keys);
            set => m_Width = value == null ? new AnimationCurve(new Keyframe(0f, 1f)) : new AnimationCurve(value.keys);
        }

        public float startWidth
        {
            get => m_Width.Evaluate(0f) * widthMultiplier;
            set => SetWidths(value, endWidth);
        }
        public float endWidth
        {
            get => m_Width.Evaluate(1f) * widthMultiplier;
            set => SetWidths(startWidth, value);
        }
        void SetWidths(float start, float end)
        {
            float m = widthMultiplier != 0f ? widthMultiplier : 1f;
            widthMultiplier = m;
            m_Width = start == end ? new AnimationCurve(new Keyframe(0f, start / m)) : AnimationCurve.Linear(0f, start / m, 1f, end / m);
        }

        public Gradient colorGradient
        {
            get => m_Colors.Copy();
            set => m_Colors = value == null ? new Gradient() : value.Copy();
        }
        public Color startColor
        {
            get => m_Colors.Evaluate(0f);
            set => SetColors(value, endColor);
        }
        public Color endColor
        {
            get => m_Colors.Evaluate(1f);
            set => SetColors(startColor, value);
        }
        void SetColors(Color start, Color end)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) },
                      new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(end.a, 1f) });
            m_Colors = g;
        }

        public override Bounds bounds
        {
            get
            {
                if (m_Positions.Length == 0) return new Bounds(transform.position, Vector3.zero);
                Vector3 P(int i) => useWorldSpace ? m_Positions[i] : transform.TransformPoint(m_Positions[i]);
                var b = new Bounds(P(0), Vector3.zero);
                for (int i = 1; i < m_Positions.Length; i++) b.Encapsulate(P(i));
                float w = Math.Max(startWidth, endWidth);
                b.Expand(w);
                return b;
            }
        }
    }

    public class MeshFilter : Component
    {
        Mesh m_Mesh;
        int m_OwnedBy;
        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; m_OwnedBy = 0; } }
        // The first get copies the shared mesh for this filter only.
        public Mesh mesh
        {
            get
            {
                if (m_Mesh == null) { m_Mesh = new Mesh(); m_OwnedBy = GetInstanceID(); }
                else if (m_OwnedBy != GetInstanceID()) { m_Mesh = m_Mesh.Copy(); m_Mesh.name += " Instance"; m_OwnedBy = GetInstanceID(); }
                return m_Mesh;
            }
            set => sharedMesh = value;
        }
    }

    public class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector2[] m_UV = new Vector2[0];
        Color[] m_Colors = new Color[0];
        readonly List<int[]> m_SubMeshes = new List<int[]>();
        Bounds m_Bounds;

        public Mesh() { }

        internal Mesh Copy()
        {
            var m = new Mesh { name = name };
            m.m_Vertices = (Vector3[])m_Vertices.Clone();
            m.m_Normals = (Vector3[])m_Normals.Clone();
            m.m_UV = (Vector2[])m_UV.Clone();
            m.m_Colors = (Color[])m_Colors.Clone();
            foreach (var s in m_SubMeshes) m.m_SubMeshes.Add((int[])s.Clone());
            m.m_Bounds = m_Bounds;
            return m;
        }

        // Stand-in addition for GameObject.CreatePrimitive: the built-in shapes at Unity's sizes
        // (cube and sphere 1 across, quad 1x1 in x/y facing -z, plane 10x10 in x/z, capsule and cylinder 1 wide and 2 tall).
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            void Face(Vector3 c, Vector3 du, Vector3 dv)
            {
                int b = v.Count;
                v.Add(c - du - dv); v.Add(c + du - dv); v.Add(c + du + dv); v.Add(c - du + dv);
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(1, 0)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(0, 1));
                // Clockwise seen from the outside (Unity's front faces).
                t.Add(b); t.Add(b + 2); t.Add(b + 1); t.Add(b); t.Add(b + 3); t.Add(b + 2);
            }
            switch (type)
            {
                case PrimitiveType.Quad:
                    Face(Vector3.zero, new Vector3(0.5f, 0, 0), new Vector3(0, 0.5f, 0));
                    break;
                case PrimitiveType.Plane:
                    Face(Vector3.zero, new Vector3(5f, 0, 0), new Vector3(0, 0, 5f));
                    break;
                case PrimitiveType.Cube:
                    for (int axis = 0; axis < 3; axis++)
                        for (int sgn = -1; sgn <= 1; sgn += 2)
                        {
                            var n = Vector3.zero; n[axis] = 0.5f * sgn;
                            var du = Vector3.zero; du[(axis + 1) % 3] = 0.5f;
                            var dv = Vector3.zero; dv[(axis + 2) % 3] = 0.5f;
                            if (sgn > 0) Face(n, dv, du); else Face(n, du, dv);
                        }
                    break;
                // Capsule and Cylinder fall through to this branch and get the same stretched
                // ellipsoid, 1 wide and 2 tall, unlike Unity, where the cylinder has flat caps and
                // the capsule has a straight side between two hemispheres.
                default:
                    {
                        float ry = type == PrimitiveType.Sphere ? 0.5f : 1f;
                        const int rings = 8, segs = 12;
                        for (int i = 0; i <= rings; i++)
                        {
                            float th = Mathf.PI * i / rings;
                            for (int j = 0; j <= segs; j++)
                            {
                                float ph = 2f * Mathf.PI * j / segs;
                                v.Add(new Vector3(0.5f * Mathf.Sin(th) * Mathf.Cos(ph), ry * Mathf.Cos(th), 0.5f * Mathf.Sin(th) * Mathf.Sin(ph)));
                                uv.Add(new Vector2((float)j / segs, 1f - (float)i / rings));
                            }
                        }
                        for (int i = 0; i < rings; i++)
                            for (int j = 0; j < segs; j++)
                            {
                                int a = i * (segs + 1) + j, b = a + segs + 1;
                                t.Add(a); t.Add(a + 1); t.Add(b); t.Add(a + 1); t.Add(b + 1); t.Add(b);
                            }
                        break;
                    }
            }
            m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(t, 0); m.RecalculateNormals();
            return m;
        }


        // Setting vertices recomputes the bounds, as Unity does.
        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set { m_Vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone(); RecalculateBounds(); }
        }
        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set => m_Normals = value == null ? new Vector3[0] : (Vector3[])value.Clone();
        }
        public Vector2[] uv
        {
            get => (Vector2[])m_UV.Clone();
            set => m_UV = value == null ? new Vector2[0] : (Vector2[])value.Clone();
        }
        public Color[] colors
        {
            get => (Color[])m_Colors.Clone();
            set => m_Colors = value == null ? new Color[0] : (Color[])value.Clone();
        }

        // All submeshes' indices, in order.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in m_SubMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                m_SubMeshes.Clear();
                m_SubMeshes.Add(CheckIndices(value ?? new int[0]));
            }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
                while (m_SubMeshes.Count > value && value >= 0) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
            }
        }

        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        /// <summary>
        /// Unity keeps several UV channels, with channel 1 filling uv2 and so on; this stub drops
        /// every channel but 0.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel != 0) return; // only the first channel is kept
            uv = uvs.ToArray();
        }

        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh);
        public void SetTriangles(int[] tris, int submesh)
        {
            if (submesh < 0) throw new ArgumentOutOfRangeException(nameof(submesh));
            if (tris.Length % 3 != 0) throw new ArgumentException("Mesh.SetTriangles: index count must be a multiple of 3.");
            if (submesh == 0 && m_SubMeshes.Count == 0) m_SubMeshes.Add(new int[0]);
            if (submesh >= m_SubMeshes.Count) throw new ArgumentException("Mesh.SetTriangles: submesh index out of bounds (set subMeshCount first).");
            m_SubMeshes[submesh] = CheckIndices((int[])tris.Clone());
        }

        int[] CheckIndices(int[] idx)
        {
            foreach (int i in idx)
                if (i < 0 || i >= m_Vertices.Length) throw new ArgumentException("Mesh: triangle index " + i + " out of bounds (" + m_Vertices.Length + " vertices).");
            return idx;
        }

        public void Clear()
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_UV = new Vector2[0]; m_Colors = new Color[0];
            m_SubMeshes.Clear();
            m_Bounds = default(Bounds);
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default(Bounds); return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            for (int i = 1; i < m_Vertices.Length; i++) b.Encapsulate(m_Vertices[i]);
            m_Bounds = b;
        }

        // Area-weighted face normals summed per vertex (vertices are not merged).
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (var s in m_SubMeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 a = m_Vertices[s[i]], b = m_Vertices[s[i + 1]], c = m_Vertices[s[i + 2]];
                    Vector3 f = Vector3.Cross(b - a, c - a);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }
    }

    public class Shader : Object
    {
        static readonly string[] builtIn =
        {
            "Standard", "Sprites/Default", "Unlit/Transparent", "Unlit/Transparent Cutout", "Unlit/Texture", "Unlit/Color",
            "Legacy Shaders/Transparent/Cutout/Diffuse", "UI/Default", "Particles/Alpha Blended", "Particles/Standard Unlit",
        };
        static readonly Dictionary<string, Shader> cache = new Dictionary<string, Shader>();

        /// <summary>
        /// Each shader here declares only these names plus the few added below. Unity's Standard
        /// shader also declares properties such as _Glossiness and _Metallic. Here HasProperty
        /// returns false for those until a value has been set on the material.
        /// </summary>
        internal readonly HashSet<string> properties = new HashSet<string> { "_Color", "_MainTex" };

        Shader(string shaderName)
        {
            name = shaderName;
            if (shaderName == "Standard") properties.Add("_EmissionColor");
            if (shaderName.StartsWith("Particles/", StringComparison.Ordinal)) properties.Add("_TintColor");
        }

        // A cached shader for each built-in name; null for names the engine does not know.
        public static Shader Find(string name)
        {
            // Only the names in the list are found. Any other Unity built-in shader gives null
            // here, where Unity would return the shader.
            if (name == null || Array.IndexOf(builtIn, name) < 0) return null;
            if (!cache.TryGetValue(name, out var s) || s == null) cache[name] = s = new Shader(name);
            return s;
        }

        public int renderQueue => name.StartsWith("Particles/", StringComparison.Ordinal) || name.Contains("Transparent") || name == "Sprites/Default" || name == "UI/Default" ? 3000
            : name.Contains("Cutout") ? 2450 : 2000;
    }

    public class Material : Object
    {
        Shader m_Shader;
        readonly Dictionary<string, object> m_Props = new Dictionary<string, object>();
        readonly HashSet<string> m_Keywords = new HashSet<string>();
        int m_RenderQueue = -1;
        internal int instanceOwnerId; // the renderer whose `material` made this copy

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            m_Shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            m_Shader = source.m_Shader;
            foreach (var kv in source.m_Props) m_Props[kv.Key] = kv.Value;
            foreach (var k in source.m_Keywords) m_Keywords.Add(k);
            m_RenderQueue = source.m_RenderQueue;
            name = source.name;
        }

        public Shader shader { get => m_Shader; set { if (value != null) m_Shader = value; } }

        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : (m_Shader != null ? m_Shader.renderQueue : 2000);
            set => m_RenderQueue = value;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string propertyName)
            => propertyName != null && (m_Props.ContainsKey(propertyName) || (m_Shader != null && m_Shader.properties.Contains(propertyName)));

        public void SetColor(string propertyName, Color value) => m_Props[propertyName] = value;
        public Color GetColor(string propertyName)
        {
            if (m_Props.TryGetValue(propertyName, out var v) && v is Color c) return c;
            switch (propertyName)
            {
                case "_Color": return Color.white;
                case "_TintColor": return new Color(0.5f, 0.5f, 0.5f, 0.5f);
                case "_EmissionColor": return Color.black;
                default: return new Color(0f, 0f, 0f, 0f);
            }
        }

        public void SetTexture(string propertyName, Texture value) => m_Props[propertyName] = value;
        public Texture GetTexture(string propertyName) => m_Props.TryGetValue(propertyName, out var v) ? v as Texture : null;
    }

    public enum TextureFormat { Alpha8 = 1, ARGB32 = 5, RGB24 = 3, RGBA32 = 4, RGBAHalf = 17, RGBAFloat = 20 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public class Texture : Object
    {
        protected int m_Width, m_Height;
        public int width => m_Width;
        public int height => m_Height;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        Color[] m_Pixels;
        TextureFormat m_Format;
        bool m_Mips;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D: width and height must be positive.");
            m_Width = width; m_Height = height; m_Format = textureFormat; m_Mips = mipChain;
            m_Pixels = new Color[width * height];
            name = "";
        }

        public TextureFormat format => m_Format;

        bool EightBit => m_Format == TextureFormat.RGBA32 || m_Format == TextureFormat.ARGB32 || m_Format == TextureFormat.RGB24 || m_Format == TextureFormat.Alpha8;

        Color Store(Color c)
        {
            if (m_Format == TextureFormat.RGB24) c.a = 1f;
            if (m_Format == TextureFormat.Alpha8) { c.r = 1f; c.g = 1f; c.b = 1f; }
            if (EightBit) c = (Color)(Color32)c;
            return c;
        }

        int Wrap(int i, int size)
        {
            switch (wrapMode)
            {
                case TextureWrapMode.Repeat: return ((i % size) + size) % size;
                case TextureWrapMode.Mirror:
                    {
                        int p = ((i % (2 * size)) + 2 * size) % (2 * size);
                        return p < size ? p : 2 * size - 1 - p;
                    }
                // MirrorOnce lands in this clamping branch, the same as Clamp. Unity's MirrorOnce
                // mirrors once around zero before clamping.
                default: return i < 0 ? 0 : (i >= size ? size - 1 : i);
            }
        }

        // Row 0 is the bottom row.
        public Color GetPixel(int x, int y) => m_Pixels[Wrap(y, m_Height) * m_Width + Wrap(x, m_Width)];
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            m_Pixels[y * m_Width + x] = Store(color);
        }

        public Color[] GetPixels() => (Color[])m_Pixels.Clone();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > m_Width || y + blockHeight > m_Height)
                throw new ArgumentException("Texture2D.GetPixels: block out of bounds.");
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                Array.Copy(m_Pixels, (y + j) * m_Width + x, r, j * blockWidth, blockWidth);
            return r;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_Pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels: array size does not match the texture.");
            for (int i = 0; i < colors.Length; i++) m_Pixels[i] = Store(colors[i]);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Texture2D.SetPixels: array too small.");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }

        // Bilinear sample at normalised (u, v); texel centres sit at (i + 0.5) / width.
        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * m_Width - 0.5f, fy = v * m_Height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = GetPixel(x0, y0), b = GetPixel(x0 + 1, y0), c = GetPixel(x0, y0 + 1), d = GetPixel(x0 + 1, y0 + 1);
            return Color.LerpUnclamped(Color.LerpUnclamped(a, b, tx), Color.LerpUnclamped(c, d, tx), ty);
        }

        // Upload to the GPU: nothing to do here.
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // PNG/JPG (and the other formats stb_image reads) into RGBA32; flipped so row 0 is the bottom.
        internal bool Decode(byte[] data)
        {
            if (data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            int w = img.Width, h = img.Height;
            var px = new Color[w * h];
            byte[] d = img.Data;
            for (int y = 0; y < h; y++)
            {
                int src = (h - 1 - y) * w * 4, dst = y * w;
                for (int x = 0; x < w; x++, src += 4)
                    px[dst + x] = new Color(d[src] / 255f, d[src + 1] / 255f, d[src + 2] / 255f, d[src + 3] / 255f);
            }
            m_Width = w; m_Height = h; m_Pixels = px;
            // Unity loads a PNG as ARGB32 and a JPG as RGB24. This stub sets RGBA32 for every
            // decoded image, whatever its source format.
            m_Format = TextureFormat.RGBA32;
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Decode(data);
    }

    public static class Graphics
    {
        // Nothing is drawn.
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public enum GradientMode { Blend = 0, Fixed = 1 }

    public class Gradient
    {
        GradientColorKey[] m_Color = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_Alpha = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_Color.Clone();
            set { var a = (GradientColorKey[])value.Clone(); Array.Sort(a, (p, q) => p.time.CompareTo(q.time)); m_Color = a; }
        }
        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_Alpha.Clone();
            set { var a = (GradientAlphaKey[])value.Clone(); Array.Sort(a, (p, q) => p.time.CompareTo(q.time)); m_Alpha = a; }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        internal Gradient Copy() => new Gradient { m_Color = (GradientColorKey[])m_Color.Clone(), m_Alpha = (GradientAlphaKey[])m_Alpha.Clone(), mode = mode };

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (m_Color.Length > 0)
            {
                int i = Seg(m_Color.Length, k => m_Color[k].time, time, out float t);
                c = i < 0 ? m_Color[0].color : i >= m_Color.Length - 1 ? m_Color[m_Color.Length - 1].color
                    : Color.LerpUnclamped(m_Color[i].color, m_Color[i + 1].color, mode == GradientMode.Fixed ? 1f : t);
            }
            float a = 1f;
            if (m_Alpha.Length > 0)
            {
                int i = Seg(m_Alpha.Length, k => m_Alpha[k].time, time, out float t);
                a = i < 0 ? m_Alpha[0].alpha : i >= m_Alpha.Length - 1 ? m_Alpha[m_Alpha.Length - 1].alpha
                    : Mathf.LerpUnclamped(m_Alpha[i].alpha, m_Alpha[i + 1].alpha, mode == GradientMode.Fixed ? 1f : t);
            }
            c.a = a;
            return c;
        }

        // Index of the key starting the segment holding 'time' (-1 before the first, n-1 after the last) and the fraction inside it.
        static int Seg(int n, Func<int, float> at, float time, out float t)
        {
            t = 0f;
            if (time <= at(0)) return -1;
            for (int i = 0; i < n - 1; i++)
            {
                float a = at(i), b = at(i + 1);
                if (time <= b)
                {
                    t = b > a ? (time - a) / (b - a) : 1f;
                    return i;
                }
            }
            return n - 1;
        }
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    public class AnimationCurve
    {
        List<Keyframe> m_Keys = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys)
        {
            if (keys != null) m_Keys.AddRange(keys);
            Sort();
        }

        void Sort() => m_Keys.Sort((a, b) => a.time.CompareTo(b.time));

        public Keyframe[] keys { get => m_Keys.ToArray(); set { m_Keys = new List<Keyframe>(value ?? new Keyframe[0]); Sort(); } }
        public int length => m_Keys.Count;
        public Keyframe this[int index] => m_Keys[index];

        // Hermite between keys; clamped to the end values outside them.
        public float Evaluate(float time)
        {
            int n = m_Keys.Count;
            if (n == 0) return 0f;
            if (n == 1 || time <= m_Keys[0].time) return m_Keys[0].value;
            if (time >= m_Keys[n - 1].time) return m_Keys[n - 1].value;
            int i = 0;
            while (i < n - 2 && time > m_Keys[i + 1].time) i++;
            Keyframe a = m_Keys[i], b = m_Keys[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            float t = (time - a.time) / dt;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float t2 = t * t, t3 = t2 * t;
            float h00 = 2 * t3 - 3 * t2 + 1, h10 = t3 - 2 * t2 + t, h01 = -2 * t3 + 3 * t2, h11 = t3 - t2;
            return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float s = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, s), new Keyframe(timeEnd, valueEnd, s, 0f));
        }
    }
}

namespace UnityEngine
{
    // A picture asset; only carried as a reference (the round-modifiers stand-in's icon).
    public class Sprite : Object { }
}
