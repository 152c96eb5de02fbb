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
        public float aspect { get => m_Aspect; set { m_Aspect = value; m_AspectSet = true; } }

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
    }
}
