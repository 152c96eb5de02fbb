// Stand-in for the Unity engine (UnityEngine.dll): base Object with the engine's null, Destroy, Instantiate and Find.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        static readonly List<WeakReference<Object>> registry = new List<WeakReference<Object>>();
        static int addsSincePrune;

        int instanceId;
        string objectName = "";
        internal bool destroyed;
        internal bool destroyQueued;

        public Object()
        {
            instanceId = ++nextId;
            Register(this);
        }

        static void Register(Object o)
        {
            registry.Add(new WeakReference<Object>(o));
            if (++addsSincePrune > 4096)
            {
                addsSincePrune = 0;
                registry.RemoveAll(w => !w.TryGetTarget(out Object t) || t.destroyed);
            }
        }

        internal static IEnumerable<Object> AllLive()
        {
            Object[] snapshot;
            var list = new List<Object>(registry.Count);
            foreach (var w in registry)
                if (w.TryGetTarget(out Object t) && !t.destroyed) list.Add(t);
            snapshot = list.ToArray();
            return snapshot;
        }

        public string name
        {
            get => GetName();
            set => SetName(value);
        }
        internal virtual string GetName() => objectName;
        internal virtual void SetName(string value) => objectName = value ?? "";

        public int GetInstanceID() => instanceId;

        public override int GetHashCode() => instanceId;

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            if (other == null) return destroyed;
            return false;
        }

        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        static bool IsNull(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        // ---------------- Destroy ----------------
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Frames.QueueDestroy(obj, t);
        }

        // Runs the destruction right away (OnDisable/OnDestroy, unregistering).
        internal virtual void DestroyNow()
        {
            destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // The root of the target's hierarchy is marked even when the target is a child object.
            // Unity only accepts root GameObjects, or components on them, and for a child it warns
            // instead of keeping it alive.
            go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        // ---------------- Instantiate ----------------
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => CloneObject(original, parent, false, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneObject(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneObject(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)CloneObject(original, parent, false, position, rotation);

        static Object CloneObject(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                // Plain asset (Material, Mesh, ...): its copy constructor if it has one, else a shallow copy.
                var ctor = original.GetType().GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { original.GetType() }, null);
                // Without a copy constructor, this is a member-wise copy, so reference-type fields
                // stay shared with the original. Unity instead copies an asset's serialized data
                // into a separate object.
                Object copy = ctor != null ? (Object)ctor.Invoke(new object[] { original }) : (Object)original.MemberwiseCloneObject();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = Cloning.CloneHierarchy(srcGo, map);
            clone.name = srcGo.name + "(Clone)";
            Transform ct = clone.transform, st = srcGo.transform;
            if (parent != null)
            {
                if (position.HasValue)
                {
                    ct.SetParentRaw(parent);
                    ct.position = position.Value;
                    ct.rotation = rotation.Value;
                }
                else if (worldStays)
                {
                    Vector3 p = st.position; Quaternion r = st.rotation; Vector3 s = st.lossyScale;
                    ct.SetParentRaw(parent);
                    ct.position = p; ct.rotation = r; ct.SetLossyScale(s);
                }
                else ct.SetParentRaw(parent);
            }
            else
            {
                if (position.HasValue) { ct.localPosition = position.Value; ct.localRotation = rotation.Value; }
                else { ct.localPosition = st.position; ct.localRotation = st.rotation; ct.localScale = st.lossyScale; }
            }
            clone.RunActivation();
            if (original is Component) return map[original];
            return clone;
        }

        internal object MemberwiseCloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy.ReinitIdentity();
            return copy;
        }

        void ReinitIdentity()
        {
            instanceId = ++nextId;
            destroyed = false; destroyQueued = false;
            Register(this);
        }


        // ---------------- Find ----------------
        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type, bool includeInactive)
        {
            foreach (var o in FindAll(type, includeInactive)) return o;
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (var o in FindAll(typeof(T), includeInactive)) list.Add((T)o);
            return list.ToArray();
        }
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var list = new List<Object>();
            foreach (var o in FindAll(type, includeInactive)) list.Add(o);
            return list.ToArray();
        }

        static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            bool isGo = type == typeof(GameObject);
            bool sceneType = isGo || typeof(Component).IsAssignableFrom(type) || type == typeof(Object) || type.IsInterface;
            if (!sceneType)
            {
                foreach (var o in AllLive()) if (type.IsInstanceOfType(o)) yield return o;
                yield break;
            }
            foreach (var go in GameObject.All.ToArray())
            {
                if (go.destroyed || go.isAsset) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (isGo) { yield return go; continue; }
                foreach (var c in go.components.ToArray())
                    if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }
    }

    // Copies a GameObject hierarchy and its components' fields, remapping references inside the hierarchy.
    internal static class Cloning
    {
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static GameObject CloneHierarchy(GameObject src, Dictionary<Object, Object> map)
        {
            var pairs = new List<(Component, Component)>();
            GameObject root = CloneGo(src, null, map, pairs);
            foreach (var (s, d) in pairs) CopyFields(s, d, map);
            return root;
        }

        static GameObject CloneGo(GameObject src, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, false);
            map[src] = go;
            go.layer = src.layer;
            go.tag = src.tag;
            go.activeSelfRaw = src.activeSelf;
            Transform st = src.transform, dt = go.transform;
            map[st] = dt;
            if (parent != null) dt.SetParentRaw(parent);
            dt.localPosition = st.localPosition;
            dt.localRotation = st.localRotation;
            dt.localScale = st.localScale;
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                Component copy = go.AddComponentRaw(c.GetType());
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in st.children.ToArray())
                if (!child.destroyed) CloneGo(child.gameObject, dt, map, pairs);
            return go;
        }

        /// <summary>
        /// Every instance field is collected, including private and non-serialized ones, from the
        /// component type up to the engine base classes. Unity's Instantiate copies only serialized
        /// fields and leaves the others at whatever the clone's own construction gives them.
        /// </summary>
        static FieldInfo[] Fields(Type t)
        {
            if (fieldCache.TryGetValue(t, out var f)) return f;
            var list = new List<FieldInfo>();
            for (Type x = t; x != null && x != typeof(Component) && x != typeof(Behaviour) && x != typeof(MonoBehaviour) && x != typeof(Object); x = x.BaseType)
                foreach (var fi in x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    list.Add(fi);
            f = list.ToArray();
            fieldCache[t] = f;
            return f;
        }

        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            if (src is Behaviour sb && dst is Behaviour db) db.enabledRaw = sb.enabledRaw;
            var seen = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (var fi in Fields(src.GetType()))
            {
                object v = fi.GetValue(src);
                fi.SetValue(dst, CopyValue(v, map, seen, 0));
            }
            if (dst is Collider col) col.OnCloned();
            if (dst is Rigidbody rb) rb.OnCloned();
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, Dictionary<object, object> seen, int depth)
        {
            if (v == null) return null;
            if (v is Object uo) return map.TryGetValue(uo, out var m) ? m : uo;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate || v is Type || v is MemberInfo) return v;
            if (depth > 8) return v;
            if (seen.TryGetValue(v, out var done)) return done;
            if (v is Array arr)
            {
                Type et = t.GetElementType();
                if (et.IsPrimitive || et.IsEnum) { var a = (Array)arr.Clone(); seen[v] = a; return a; }
                var na = Array.CreateInstance(et, arr.Length);
                seen[v] = na;
                for (int i = 0; i < arr.Length; i++) na.SetValue(CopyValue(arr.GetValue(i), map, seen, depth + 1), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v;
                var nl = (IList)Activator.CreateInstance(t, src.Count);
                seen[v] = nl;
                foreach (var e in src) nl.Add(CopyValue(e, map, seen, depth + 1));
                return nl;
            }
            if (t.IsValueType)
            {
                // Structs holding Object references (rare): copy field by field.
                var fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                bool needs = false;
                foreach (var fi in fields) if (!fi.FieldType.IsPrimitive && !fi.FieldType.IsEnum) { needs = true; break; }
                if (!needs) return v;
                object boxed = v;
                foreach (var fi in fields) fi.SetValue(boxed, CopyValue(fi.GetValue(boxed), map, seen, depth + 1));
                return boxed;
            }
            // Generic collections such as Dictionary or HashSet are duplicated with their contents
            // here. Unity does not serialize these collections, so it does not carry them into a
            // clone.
            if (t.IsGenericType && t.Namespace == "System.Collections.Generic" && v is IEnumerable && t.GetGenericTypeDefinition() != typeof(Stack<>))
            {
                // Dictionary, HashSet, Queue, ...: a copy of its own so clones never share state.
                try { var cc = Activator.CreateInstance(t, v); seen[v] = cc; return cc; } catch { return v; }
            }
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return v;
            if (IsSerializableType(t))
            {
                object copy;
                try { copy = CloneShallow(v); } catch { return v; }
                seen[v] = copy;
                foreach (var fi in AllFields(t)) fi.SetValue(copy, CopyValue(fi.GetValue(v), map, seen, depth + 1));
                return copy;
            }
            return v;
        }

#pragma warning disable SYSLIB0050
        static bool IsSerializableType(Type t) => (t.Attributes & TypeAttributes.Serializable) != 0;
#pragma warning restore SYSLIB0050

        static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static object CloneShallow(object v) => memberwise.Invoke(v, null);

        static IEnumerable<FieldInfo> AllFields(Type t)
        {
            for (Type x = t; x != null && x != typeof(object); x = x.BaseType)
                foreach (var fi in x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return fi;
        }
    }
}
