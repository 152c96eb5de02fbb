// Small working replacement for WeaponFramework's Rope (a line drawn between two transforms, or to a pinned point), written from its callers.
using UnityEngine;

namespace WeaponFramework
{
    /// <summary>
    /// A rope on its own GameObject: a LineRenderer from one transform to another (plus offset),
    /// refreshed every frame. SetEnd pins the far end to a world point. A rope whose start is gone
    /// removes itself; one whose far end is gone keeps its last point for a moment, then goes.
    /// </summary>
    public class Rope : MonoBehaviour
    {
        private Transform from, to;
        private Vector3 offset;
        private Vector3 lastFrom, lastEnd;
        private bool pinned;
        private float lostAt = -1f;
        private LineRenderer line;

        public static Rope Between(Transform from, Transform to, Vector3 offset, Color color, float width)
        {
            var go = new GameObject("WF Rope");
            Rope r = go.AddComponent<Rope>();
            r.from = from;
            r.to = to;
            r.offset = offset;
            r.line = Lines.Make(go, color, width);
            r.line.positionCount = 2;
            r.lastFrom = from != null ? from.position : Vector3.zero;
            r.lastEnd = to != null ? to.TransformPoint(offset) : r.lastFrom;
            r.Draw();
            return r;
        }

        /// <summary>Removes the rope.</summary>
        public void Cut()
        {
            if (this != null) Destroy(gameObject);
        }

        /// <summary>Pins the far end to a fixed world point.</summary>
        public void SetEnd(Vector3 worldPoint)
        {
            pinned = true;
            lastEnd = worldPoint;
            Draw();
        }

        private void LateUpdate() { Draw(); }

        private void Draw()
        {
            if (line == null) return;
            if (from != null) lastFrom = from.position;
            else
            {
                // nothing holds the rope any more
                Destroy(gameObject);
                return;
            }
            if (!pinned)
            {
                if (to != null) lastEnd = to.TransformPoint(offset);
                else
                {
                    if (lostAt < 0f) lostAt = Time.time;
                    else if (Time.time - lostAt > 1f) { Destroy(gameObject); return; }
                }
            }
            line.SetPosition(0, lastFrom);
            line.SetPosition(1, lastEnd);
        }
    }

    /// <summary>LineRenderer set-up shared by ropes, rings and trails.</summary>
    internal static class Lines
    {
        private static Material material;

        internal static LineRenderer Make(GameObject go, Color color, float width)
        {
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.startWidth = width;
            lr.endWidth = width;
            lr.startColor = color;
            lr.endColor = color;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            if (material == null)
            {
                Shader s = Shader.Find("Sprites/Default");
                if (s != null) material = new Material(s);
            }
            if (material != null) lr.sharedMaterial = material;
            return lr;
        }
    }
}
