using System.Collections.Generic;
using UnityEngine;

namespace Arsenal
{
    // Pixel art as a thin slab, like an item held in the hand: the picture spans one unit each way
    // (like a quad), every opaque pixel a small block, so FlatSprite's Size and Billboard's scale
    // size it in the world.
    internal static class Extrude
    {
        /// <summary>Thickness of the slab, in picture widths.</summary>
        public const float Depth = 1f / 16f;

        /// <summary>A picture made from another (a glinted frame) takes the other's outline.</summary>
        public static readonly Dictionary<Texture2D, Texture2D> ShapeOf = new Dictionary<Texture2D, Texture2D>();
        private static readonly Dictionary<Texture2D, Dictionary<float, Mesh>> meshes = new Dictionary<Texture2D, Dictionary<float, Mesh>>();
        private static readonly Dictionary<Texture2D, Material> materials = new Dictionary<Texture2D, Material>();

        // The mesh is turned by turn degrees about z, and cached per outline and turn.
        public static Mesh MeshFor(Texture2D tex, float turn)
        {
            Texture2D shape;
            while (tex != null && ShapeOf.TryGetValue(tex, out shape) && shape != tex) tex = shape;
            if (tex == null) return null;
            Dictionary<float, Mesh> byTurn;
            if (!meshes.TryGetValue(tex, out byTurn)) meshes[tex] = byTurn = new Dictionary<float, Mesh>();
            Mesh mesh;
            if (byTurn.TryGetValue(turn, out mesh) && mesh != null) return mesh;

            int w = tex.width, h = tex.height;
            Color[] px = tex.GetPixels();
            float cx = 1f / w, cy = 1f / h;
            Quaternion rot = Quaternion.AngleAxis(turn, Vector3.forward);
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            System.Func<int, int, bool> solid = (x, y) => x >= 0 && y >= 0 && x < w && y < h && px[y * w + x].a > 0.5f;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    if (!solid(x, y)) continue;
                    float x0 = (x - w * 0.5f) * cx, y0 = (y - h * 0.5f) * cy;
                    Vector2 uv = new Vector2((x + 0.5f) / w, (y + 0.5f) / h);
                    // Front (toward -z) and back faces, then a side wherever the neighbour is clear.
                    Quad(verts, uvs, tris, rot, uv, new Vector3(x0, y0, -Depth / 2), new Vector3(cx, 0, 0), new Vector3(0, cy, 0));
                    Quad(verts, uvs, tris, rot, uv, new Vector3(x0 + cx, y0, Depth / 2), new Vector3(-cx, 0, 0), new Vector3(0, cy, 0));
                    if (!solid(x - 1, y)) Quad(verts, uvs, tris, rot, uv, new Vector3(x0, y0, Depth / 2), new Vector3(0, 0, -Depth), new Vector3(0, cy, 0));
                    if (!solid(x + 1, y)) Quad(verts, uvs, tris, rot, uv, new Vector3(x0 + cx, y0, -Depth / 2), new Vector3(0, 0, Depth), new Vector3(0, cy, 0));
                    if (!solid(x, y - 1)) Quad(verts, uvs, tris, rot, uv, new Vector3(x0, y0, Depth / 2), new Vector3(cx, 0, 0), new Vector3(0, 0, -Depth));
                    if (!solid(x, y + 1)) Quad(verts, uvs, tris, rot, uv, new Vector3(x0, y0 + cy, -Depth / 2), new Vector3(cx, 0, 0), new Vector3(0, 0, Depth));
                }
            mesh = new Mesh { name = "Arsenal slab " + tex.name };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            byTurn[turn] = mesh;
            return mesh;
        }

        private static void Quad(List<Vector3> verts, List<Vector2> uvs, List<int> tris, Quaternion rot, Vector2 uv, Vector3 o, Vector3 a, Vector3 b)
        {
            int i = verts.Count;
            verts.Add(rot * o); verts.Add(rot * (o + a)); verts.Add(rot * (o + a + b)); verts.Add(rot * (o + b));
            for (int k = 0; k < 4; k++) uvs.Add(uv);
            tris.Add(i); tris.Add(i + 2); tris.Add(i + 1);
            tris.Add(i); tris.Add(i + 3); tris.Add(i + 2);
        }

        // One material per picture, shared by every slab that shows it.
        public static Material MaterialFor(Texture2D tex)
        {
            Material m;
            if (tex != null && materials.TryGetValue(tex, out m) && m != null) return m;
            Shader s = Shader.Find("Unlit/Transparent Cutout") ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("Sprites/Default");
            m = new Material(s) { name = "Arsenal pixels" };
            SetPicture(m, tex);
            if (tex != null) materials[tex] = m;
            return m;
        }

        public static void SetPicture(Material m, Texture2D tex)
        {
            if (m != null) m.mainTexture = tex;
        }
    }
}
