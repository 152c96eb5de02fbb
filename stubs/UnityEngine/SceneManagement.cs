// Stand-in for the Unity engine (UnityEngine.dll): scenes; LoadScene clears the scene and raises sceneLoaded.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene : IEquatable<Scene>
    {
        internal int handleRaw;
        internal string nameRaw;
        internal int buildIndexRaw;

        public int handle => handleRaw;
        public string name => nameRaw;
        /// <summary>
        /// The path is always built from the name under Assets/Scenes in this stub, whereas Unity
        /// gives the scene asset's real path in the project.
        /// </summary>
        public string path => nameRaw == null ? null : "Assets/Scenes/" + nameRaw + ".unity";
        public bool IsValid() => handleRaw != 0;

        public GameObject[] GetRootGameObjects()
        {
            var l = new List<GameObject>();
            foreach (var g in GameObject.All)
                if (!g.destroyed && g.transform.parent == null && g.scene.handleRaw == handleRaw && handleRaw != 0) l.Add(g);
            return l.ToArray();
        }

        public bool Equals(Scene other) => handleRaw == other.handleRaw;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handleRaw;
        public static bool operator ==(Scene a, Scene b) => a.handleRaw == b.handleRaw;
        public static bool operator !=(Scene a, Scene b) => a.handleRaw != b.handleRaw;
    }

    public static class SceneManager
    {
        static int nextHandle = 1;
        static Scene active = new Scene { handleRaw = nextHandle++, nameRaw = "Main", buildIndexRaw = 0 };
        internal static readonly Scene dontDestroyScene = new Scene { handleRaw = -1, nameRaw = "DontDestroyOnLoad", buildIndexRaw = -1 };

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => active;

        // Host-facing: destroys every scene root not marked DontDestroyOnLoad, then raises sceneLoaded(scene, Single).
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadScene(sceneName, mode, 0);

        /// <summary>
        /// This stub loads within the call and gives every load build index 0; Unity completes
        /// LoadScene on the next frame and takes the index from the build settings.
        /// </summary>
        static void LoadScene(string sceneName, LoadSceneMode mode, int buildIndex)
        {
            Scene old = active;
            if (mode == LoadSceneMode.Single)
            {
                foreach (var g in GameObject.All.ToArray())
                    if (!g.destroyed && g.transform.parent == null && !g.isAsset && !g.dontDestroyOnLoad)
                        g.DestroyNow();
                sceneUnloaded?.Invoke(old);
            }
            var scene = new Scene { handleRaw = nextHandle++, nameRaw = sceneName, buildIndexRaw = buildIndex };
            if (mode == LoadSceneMode.Single)
            {
                active = scene;
                Time.levelLoadTime = Time.time;
                activeSceneChanged?.Invoke(old, scene);
            }
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}
