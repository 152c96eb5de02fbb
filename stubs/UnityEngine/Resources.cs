// Stand-in for the Unity engine (UnityEngine.dll): Resources (all live objects incl. assets) and MakeAsset for prefabs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        // Host/stand-in addition: marks a root GameObject as a loaded asset (prefab): no scene, no messages,
        // survives LoadScene, invisible to FindObjectOfType(s), found by FindObjectsOfTypeAll.
        public static void MakeAsset(GameObject go)
        {
            if (go == null) return;
            if (go.transform.parent != null) go.transform.SetParentRaw(null);
            go.isAsset = true;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var l = new List<T>();
            foreach (var o in All(typeof(T))) l.Add((T)o);
            return l.ToArray();
        }

        static IEnumerable<Object> All(Type type)
        {
            bool sceneType = type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type);
            if (sceneType)
            {
                foreach (var g in GameObject.All.ToArray())
                {
                    if (g.destroyed) continue;
                    if (type == typeof(GameObject)) { yield return g; continue; }
                    foreach (var c in g.components.ToArray()) if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
                }
                yield break;
            }
            foreach (var o in Object.AllLive()) if (type.IsInstanceOfType(o)) yield return o;
        }

        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path, Type type) => null;
        public static T[] LoadAll<T>(string path) where T : Object => new T[0];
    }
}
