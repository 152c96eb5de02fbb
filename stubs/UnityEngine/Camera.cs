// Stand-in for the Unity engine (UnityEngine.dll): cameras; plain, stores settings and projects points, renders nothing.
using System;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        // Raised for each enabled camera before it culls (see RenderFrame).
        public static CameraCallback onPreCull;

        float m_Aspect = 16f / 9f;
        bool m_AspectSet;

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public float aspect { get => m_Aspect; set { m_Aspect = value; m_AspectSet = true; } }
        public void ResetAspect() { m_Aspect = 16f / 9f; m_AspectSet = false; }

        public int pixelWidth => 1920;
        public int pixelHeight => (int)Math.Round(1920 / m_Aspect);

        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>())
                    if (c != null && c.enabled && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                var list = new System.Collections.Generic.List<Camera>();
                foreach (var c in FindObjectsOfType<Camera>())
                    if (c != null && c.enabled && c.gameObject.activeInHierarchy) list.Add(c);
                return list.ToArray();
            }
        }

        // Stand-in addition: the frame loop may call this once per frame where Unity renders; it raises onPreCull per camera.
        public static void RenderFrame()
        {
            foreach (var c in allCameras) onPreCull?.Invoke(c);
        }

        // View space looks down +z of the camera transform.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 v = transform.InverseTransformPoint(position);
            float halfH = orthographic ? orthographicSize : v.z * (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (halfH == 0f) return new Vector3(0.5f, 0.5f, v.z);
            float halfW = halfH * m_Aspect;
            return new Vector3(0.5f + 0.5f * v.x / halfW, 0.5f + 0.5f * v.y / halfH, v.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float z = position.z;
            float halfH = orthographic ? orthographicSize : z * (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float halfW = halfH * m_Aspect;
            var local = new Vector3((position.x - 0.5f) * 2f * halfW, (position.y - 0.5f) * 2f * halfH, z);
            return transform.TransformPoint(local);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
            => ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));
    }
}
