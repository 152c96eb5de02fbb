// Stand-in for the Unity engine (UnityEngine.dll): GameObject with components, activation and primitives.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed class GameObject : Object
    {
        // Every GameObject not yet destroyed (scene objects and assets), in creation order.
        internal static readonly List<GameObject> All = new List<GameObject>();
        [ThreadStatic] internal static GameObject constructing;

        internal readonly List<Component> components = new List<Component>();
        readonly Transform tf;
        internal bool activeSelfRaw = true;
        internal bool isAsset;
        internal bool dontDestroyOnLoad;
        string goName;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (var t in components) AddComponent(t);
        }

        internal GameObject(string name, bool unused)
        {
            goName = name ?? "";
            All.Add(this);
            tf = (Transform)AddComponentRaw(typeof(Transform));
        }

        internal override string GetName() => goName;
        internal override void SetName(string value) => goName = value ?? "";

        public Transform transform => tf;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored as the layer here, while Unity rejects a layer outside 0 to 31 with an
        /// error.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored as the tag here, while Unity throws when the tag is not defined in
        /// the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// This is a plain string comparison that returns false without a message, while Unity logs
        /// an error when the tag is not defined.
        /// </summary>
        public bool CompareTag(string t) => tag == t;

        public bool activeSelf => activeSelfRaw;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = tf; t != null; t = t.parentRaw)
                    if (!t.gameObject.activeSelfRaw || t.gameObject.destroyed) return false;
                return !destroyed;
            }
        }

        // Live: part of a scene (not an asset) and active in hierarchy: gets messages.
        internal bool IsLive => !destroyed && !RootIsAsset && activeInHierarchy;
        internal bool RootIsAsset => tf.root.gameObject.isAsset;

        public Scene scene
        {
            get
            {
                if (destroyed) return default;
                GameObject r = tf.root.gameObject;
                if (r.isAsset) return default;
                if (r.dontDestroyOnLoad) return SceneManager.dontDestroyScene;
                // Every root that is not an asset and not marked dontDestroyOnLoad reports the
                // active scene here. Unity reports the scene that actually holds the object, which
                // differs when several scenes are loaded.
                return SceneManager.GetActiveScene();
            }
        }

        public void SetActive(bool value)
        {
            if (destroyed || activeSelfRaw == value) return;
            bool before = IsLive;
            if (!value)
            {
                // Deactivate: OnDisable on the subtree while still counted active, then flip.
                if (before) Activation.Deactivate(this);
                activeSelfRaw = false;
            }
            else
            {
                activeSelfRaw = true;
                if (IsLive) RunActivation();
            }
        }

        // Awake/OnEnable for every live behaviour in this subtree that has not had them.
        internal void RunActivation() => Activation.Activate(this);

        // ---------------- components ----------------
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            if (componentType == typeof(Transform)) return tf;
            Component c = AddComponentRaw(componentType);
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type t in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (t != null && GetComponent(t) == null) AddComponent(t);
            if (IsLive) Activation.ActivateComponent(c);
            return c;
        }

        internal Component AddComponentRaw(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent: invalid type " + componentType);
            GameObject prev = constructing;
            constructing = this;
            Component c;
            try { c = (Component)Activator.CreateInstance(componentType, true); }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null) { throw e.InnerException; }
            finally { constructing = prev; }
            c.go = this;
            components.Add(c);
            c.OnAddedInternal();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t && !c.destroyed) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (var c in components) if (!c.destroyed && c.GetType().Name == type) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && o == null);
        }

        public T[] GetComponents<T>()
        {
            var l = new List<T>();
            GetComponents(l);
            return l.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in components) if (c is T t && !c.destroyed) results.Add(t);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var c in Walk(includeInactive)) if (c is T t) return t;
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var l = new List<T>();
            GetComponentsInChildren(includeInactive, l);
            return l.ToArray();
        }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            foreach (var c in Walk(includeInactive)) if (c is T t) results.Add(t);
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var l = new List<Component>();
            foreach (var c in Walk(includeInactive)) if (type.IsInstanceOfType(c)) l.Add(c);
            return l.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = tf; t != null; t = t.parentRaw)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (var c in t.gameObject.components) if (c is T r && !c.destroyed) return r;
            }
            return default;
        }

        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = tf; t != null; t = t.parentRaw)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (var c in t.gameObject.components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var l = new List<T>();
            for (Transform t = tf; t != null; t = t.parentRaw)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (var c in t.gameObject.components) if (c is T r && !c.destroyed) l.Add(r);
            }
            return l.ToArray();
        }

        // Depth-first, self first; components of inactive objects only with includeInactive.
        internal IEnumerable<Component> Walk(bool includeInactive)
        {
            var result = new List<Component>();
            WalkInto(this, includeInactive, result);
            return result;
        }

        static void WalkInto(GameObject g, bool includeInactive, List<Component> result)
        {
            if (g.destroyed) return;
            if (!includeInactive && !g.activeInHierarchy) return;
            foreach (var c in g.components) if (!c.destroyed) result.Add(c);
            foreach (var child in g.tf.children) WalkInto(child.gameObject, includeInactive, result);
        }

        // ---------------- statics ----------------
        public static GameObject Find(string name)
        {
            if (name != null && name.Contains("/"))
            {
                string first = name.TrimStart('/').Split('/')[0];
                string rest = name.TrimStart('/').Substring(first.Length).TrimStart('/');
                foreach (var g in All)
                    if (!g.destroyed && !g.RootIsAsset && g.activeInHierarchy && g.tf.parentRaw == null && g.goName == first)
                    {
                        if (rest.Length == 0) return g;
                        Transform t = g.tf.Find(rest);
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                return null;
            }
            foreach (var g in All)
                if (!g.destroyed && !g.RootIsAsset && g.activeInHierarchy && g.goName == name) return g;
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = Mesh.Primitive(type);
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                // Plane and Quad get a thin BoxCollider sized to their face here, while Unity
                // gives both of these primitives a MeshCollider.
                case PrimitiveType.Plane: go.AddComponent<BoxCollider>().size = new Vector3(10f, 0.01f, 10f); break;
                case PrimitiveType.Quad: go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0.01f); break;
            }
            return go;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            Activation.DestroyGameObject(this);
        }
    }
}
