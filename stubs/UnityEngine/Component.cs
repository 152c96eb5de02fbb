// Stand-in for the Unity engine (UnityEngine.dll): Component, Behaviour, MonoBehaviour and Transform.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public class Component : Object
    {
        internal GameObject go;

        public Component() { go = GameObject.constructing; }

        public GameObject gameObject => go;
        public Transform transform => this is Transform t ? t : go?.transform;
        internal override string GetName() => go != null ? go.name : base.GetName();
        internal override void SetName(string value) { if (go != null) go.name = value; else base.SetName(value); }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.tag == t;

        internal virtual void OnAddedInternal() { }
        internal virtual void OnRemovedInternal() { }
        internal override void DestroyNow() => Activation.DestroyComponent(this);

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public Component GetComponent(string type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => go.GetComponents(results);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => go.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => go.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => go.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => go.GetComponentInParent(type, false);
        public T[] GetComponentsInParent<T>() => go.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => go.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabledRaw = true;

        public bool enabled
        {
            get => enabledRaw;
            set
            {
                if (enabledRaw == value) return;
                enabledRaw = value;
                OnEnabledChanged(value);
            }
        }

        internal virtual void OnEnabledChanged(bool value) { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, enableCalled;

        internal override void OnEnabledChanged(bool value)
        {
            if (destroyed || go == null || !awoken || !go.IsLive) return;
            if (value && !enableCalled)
            {
                enableCalled = true;
                Messages.Call(this, Messages.For(GetType()).OnEnable);
            }
            else if (!value && enableCalled)
            {
                enableCalled = false;
                Messages.Call(this, Messages.For(GetType()).OnDisable);
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (destroyed || go == null || !go.activeInHierarchy || go.RootIsAsset)
            {
                Console.Error.WriteLine("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Frames.StartCoroutine(this, routine);
        }

        public void Invoke(string methodName, float time) => Frames.AddInvoke(this, methodName, time, -1f);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentRaw;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp = Vector3.zero;
        Quaternion lr = Quaternion.identity;
        Vector3 ls = Vector3.one;

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = Normalize(value); }
        public Vector3 localScale { get => ls; set => ls = value; }

        static Quaternion Normalize(Quaternion q)
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            if (m < 1e-12f) return Quaternion.identity;
            return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        public Transform parent
        {
            get => parentRaw;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentRaw != null) t = t.parentRaw;
                return t;
            }
        }

        public int childCount => children.Count;
        public Transform GetChild(int index)
        {
            if (index < 0 || index >= children.Count) throw new UnityException("Transform child out of bounds");
            return children[index];
        }

        public int GetSiblingIndex() => parentRaw == null ? RootIndex() : parentRaw.children.IndexOf(this);
        int RootIndex()
        {
            int i = 0;
            foreach (var g in GameObject.All)
            {
                if (g.transform == this) return i;
                if (g.transform.parentRaw == null) i++;
            }
            return 0;
        }

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentRaw) return;
            if (p != null && p.IsChildOf(this))
            {
                Console.Error.WriteLine("SetParent: cannot parent " + name + " under its own child");
                return;
            }
            bool wasLive = go.IsLive;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 wsc = lossyScale;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                position = wp; rotation = wr; SetLossyScale(wsc);
            }
            bool nowLive = go.IsLive;
            if (wasLive && !nowLive) Activation.Deactivate(go);
            else if (!wasLive && nowLive) go.RunActivation();
        }

        internal void SetParentRaw(Transform p)
        {
            if (parentRaw != null) parentRaw.children.Remove(this);
            parentRaw = p;
            if (p != null) p.children.Add(this);
        }

        internal void SetLossyScale(Vector3 world)
        {
            if (parentRaw == null) { ls = world; return; }
            Vector3 ps = parentRaw.lossyScale;
            ls = new Vector3(Div(world.x, ps.x), Div(world.y, ps.y), Div(world.z, ps.z));
        }

        static float Div(float a, float b) => Mathf.Abs(b) < 1e-12f ? 0f : a / b;

        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform cur = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in cur.children) if (!c.destroyed && c.go.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        public bool IsChildOf(Transform p)
        {
            if (p is null) return false;
            for (Transform t = this; t != null; t = t.parentRaw) if (ReferenceEquals(t, p)) return true;
            return false;
        }

        // ---------------- world space ----------------
        static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        Vector3 LocalToParent(Vector3 p) => lp + lr * Mul(ls, p);
        Vector3 ParentToLocal(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(lr) * (p - lp);
            return new Vector3(Div(v.x, ls.x), Div(v.y, ls.y), Div(v.z, ls.z));
        }

        public Vector3 position
        {
            get => parentRaw == null ? lp : parentRaw.TransformPoint(lp);
            set => lp = parentRaw == null ? value : parentRaw.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentRaw == null ? lr : parentRaw.rotation * lr;
            set => localRotation = parentRaw == null ? value : Quaternion.Inverse(parentRaw.rotation) * value;
        }

        /// <summary>
        /// This is the product of the scales up the parent chain, axis by axis, with rotations
        /// ignored. Unity derives lossy scale from the rotated world matrix, so the two differ once
        /// a child is rotated under a non-uniformly scaled parent. SetLossyScale, and with it
        /// SetParent with worldPositionStays, rests on the same axis-by-axis rule.
        /// </summary>
        public Vector3 lossyScale => parentRaw == null ? ls : Mul(parentRaw.lossyScale, ls);

        public Vector3 localEulerAngles { get => lr.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = value.sqrMagnitude < 1e-12f ? Quaternion.identity : Quaternion.LookRotation(value);
        }
        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }
        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = LocalToParent(p);
            return parentRaw == null ? v : parentRaw.TransformPoint(v);
        }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = parentRaw == null ? p : parentRaw.InverseTransformPoint(p);
            return ParentToLocal(v);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(lp, lr, ls);
                return parentRaw == null ? m : parentRaw.localToWorldMatrix * m;
            }
        }

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = lr * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z, Space relativeTo) => Rotate(new Vector3(x, y, z), relativeTo);
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
    }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }
}
