// Stand-in for the Unity engine (UnityEngine.dll): Time, the frame loop (Frames), message dispatch, coroutines and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// This advances by exactly one frame's 1/60 s on each Step, not by wall-clock time as in
        /// Unity, so WaitForSecondsRealtime also counts frames rather than real seconds.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        /// <summary>
        /// The default is 1/60 s rather than Unity's 0.02 s, and setting it changes nothing here:
        /// Step runs FixedUpdate and Physics.Simulate once per frame with the frame's deltaTime.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = Frames.FrameSeconds;
        public static int frameCount { get; internal set; }
        public static float timeSinceLevelLoad => time - levelLoadTime;
        internal static float levelLoadTime;
        public static bool inFixedTimeStep { get; internal set; }

        static float scale = 1f;
        public static float timeScale
        {
            get => scale;
            set
            {
                if (value < 0f || float.IsNaN(value)) throw new ArgumentException("Time.timeScale is out of range");
                scale = value;
            }
        }
    }

    // Host-facing frame loop. One frame = one fixed step of 1/60 s (scaled by Time.timeScale), the game's tick.
    public static class Frames
    {
        public const float FrameSeconds = 1f / 60f;

        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static int deadBehaviours;
        static readonly List<CoroutineRunner> coroutines = new List<CoroutineRunner>();
        static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
        static readonly List<(Object obj, float due)> destroyQueue = new List<(Object, float)>();

        public static event Action BeforeFrame;
        public static event Action AfterFrame;

        public static void Run(float seconds)
        {
            int n = (int)Math.Ceiling(seconds / FrameSeconds - 1e-4);
            for (int i = 0; i < n; i++) Step();
        }

        public static void Step()
        {
            BeforeFrame?.Invoke();
            Time.frameCount++;
            float dt = FrameSeconds * Time.timeScale;
            Time.deltaTime = dt;
            Time.unscaledDeltaTime = FrameSeconds;
            Time.time += dt;
            Time.unscaledTime += FrameSeconds;
            Time.realtimeSinceStartup += FrameSeconds;

            MonoBehaviour[] snap = behaviours.ToArray();
            foreach (var b in snap) EnsureStarted(b);

            Time.inFixedTimeStep = true;
            // FixedUpdate and the physics step run exactly once per frame, even when
            // Time.timeScale is 0. Unity runs as many fixed steps as the scaled time allows, which
            // is none at timeScale 0.
            foreach (var b in behaviours.ToArray()) Phase(b, Messages.For(b.GetType()).FixedUpdate);
            Physics.Simulate(dt);
            Time.inFixedTimeStep = false;

            // Coroutines waiting on null or WaitForSeconds resume here, before Update, whereas
            // Unity resumes them after Update and before LateUpdate.
            RunCoroutines(false);
            RunInvokes();

            foreach (var b in behaviours.ToArray()) Phase(b, Messages.For(b.GetType()).Update);
            foreach (var b in behaviours.ToArray()) Phase(b, Messages.For(b.GetType()).LateUpdate);
            Camera.RenderFrame();

            RunCoroutines(true);
            // Destroy requests are carried out only after LateUpdate, the onPreCull callbacks and
            // end-of-frame coroutines have run. Unity finishes them after the Update loop but
            // before rendering, so here camera callbacks still see objects that are queued for
            // destruction.
            RunDestroys();
            if (deadBehaviours > 64) { behaviours.RemoveAll(b => b.destroyed); deadBehaviours = 0; }
            coroutines.RemoveAll(c => c.done);
            AfterFrame?.Invoke();
        }

        static bool Runnable(MonoBehaviour b) => !b.destroyed && b.enabledRaw && b.go != null && b.go.IsLive;

        static void EnsureStarted(MonoBehaviour b)
        {
            if (b.started || !Runnable(b)) return;
            b.started = true;
            var m = Messages.For(b.GetType()).Start;
            if (m == null) return;
            object r = Messages.Call(b, m);
            if (r is IEnumerator e && Runnable(b)) b.StartCoroutine(e);
        }

        static void Phase(MonoBehaviour b, MethodInfo m)
        {
            if (m == null || !Runnable(b)) return;
            EnsureStarted(b);
            if (!Runnable(b)) return;
            Messages.Call(b, m);
        }

        internal static void Register(MonoBehaviour b) => behaviours.Add(b);
        internal static void Unregister(MonoBehaviour b) { deadBehaviours++; StopAll(b, true); }

        // ---------------- Destroy ----------------
        internal static void QueueDestroy(Object obj, float t)
        {
            if (t <= 0f && obj.destroyQueued) return;
            if (t <= 0f) obj.destroyQueued = true;
            destroyQueue.Add((obj, Time.time + Math.Max(0f, t)));
        }

        static void RunDestroys()
        {
            if (destroyQueue.Count == 0) return;
            var due = new List<Object>();
            for (int i = 0; i < destroyQueue.Count; i++)
                if (destroyQueue[i].due <= Time.time + 1e-5f) { due.Add(destroyQueue[i].obj); destroyQueue.RemoveAt(i); i--; }
            foreach (var o in due)
            {
                o.destroyQueued = false;
                if (!o.destroyed) o.DestroyNow();
            }
            destroyQueue.RemoveAll(e => e.obj.destroyed);
        }

        // ---------------- coroutines ----------------
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new CoroutineRunner(owner, routine);
            coroutines.Add(c);
            c.Advance();
            return c.handle;
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var c in coroutines.ToArray())
            {
                if (c.done) continue;
                if (c.owner.destroyed || c.owner.go == null || !c.owner.go.activeInHierarchy) { c.Finish(); continue; }
                if (c.Ready(endOfFrame)) c.Advance();
            }
        }

        internal static void StopAll(MonoBehaviour owner, bool alsoInvokes)
        {
            foreach (var c in coroutines) if (!c.done && ReferenceEquals(c.owner, owner)) c.Finish();
            if (alsoInvokes) invokes.RemoveAll(i => ReferenceEquals(i.owner, owner));
        }

        // ---------------- Invoke ----------------
        sealed class InvokeEntry { public MonoBehaviour owner; public string method; public float due; public float repeat; }

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat) =>
            invokes.Add(new InvokeEntry { owner = owner, method = method, due = Time.time + time, repeat = repeat });

        static void RunInvokes()
        {
            if (invokes.Count == 0) return;
            foreach (var i in invokes.ToArray())
            {
                if (i.owner.destroyed) { invokes.Remove(i); continue; }
                if (i.due > Time.time + 1e-5f) continue;
                if (i.repeat > 0f) i.due += i.repeat; else invokes.Remove(i);
                if (i.owner.go != null && i.owner.go.IsLive) Messages.CallByName(i.owner, i.method, null);
            }
        }
    }

    internal sealed class CoroutineRunner
    {
        enum Wait { NextFrame, Seconds, EndOfFrame, Other }
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal readonly Coroutine handle;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        Wait wait;
        int resumeFrame;
        float resumeTime;
        CoroutineRunner other;

        internal CoroutineRunner(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner; root = routine;
            handle = new Coroutine { runner = this };
            stack.Push(routine);
        }

        internal void Finish() { done = true; stack.Clear(); }

        internal bool Ready(bool endOfFrame)
        {
            if (endOfFrame) return wait == Wait.EndOfFrame;
            switch (wait)
            {
                case Wait.NextFrame: return Time.frameCount >= resumeFrame;
                case Wait.Seconds: return Time.time >= resumeTime - 1e-5f;
                case Wait.Other: return other == null || other.done;
                default: return false;
            }
        }

        internal void Advance()
        {
            while (!done)
            {
                IEnumerator top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Messages.Log(e); Finish(); return; }
                if (done) return;
                if (!moved)
                {
                    stack.Pop();
                    if (stack.Count == 0) { done = true; return; }
                    continue;
                }
                object y = top.Current;
                if (y == null) { wait = Wait.NextFrame; resumeFrame = Time.frameCount + 1; return; }
                if (y is WaitForSeconds ws) { wait = Wait.Seconds; resumeTime = Time.time + ws.seconds; return; }
                if (y is WaitForEndOfFrame) { wait = Wait.EndOfFrame; return; }
                if (y is Coroutine c)
                {
                    if (c.runner == null || c.runner.done) continue;
                    wait = Wait.Other; other = c.runner; return;
                }
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                wait = Wait.NextFrame; resumeFrame = Time.frameCount + 1; return;
            }
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal CoroutineRunner runner;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0f) until = Time.realtimeSinceStartup + waitTime;
                bool w = Time.realtimeSinceStartup < until - 1e-5f;
                if (!w) Reset();
                return w;
            }
        }
        public override void Reset() { until = -1f; }
    }

    // Message lookup by reflection (private too, declared up the type chain), cached per type.
    internal static class Messages
    {
        internal sealed class Info
        {
            public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy, OnCollisionEnter;
            public bool collisionHasArg;
        }

        static readonly Dictionary<Type, Info> cache = new Dictionary<Type, Info>();
        static readonly Dictionary<(Type, string), MethodInfo> byName = new Dictionary<(Type, string), MethodInfo>();
        static readonly object[] noArgs = new object[0];

        internal static Info For(Type t)
        {
            if (cache.TryGetValue(t, out var i)) return i;
            i = new Info
            {
                Awake = Find(t, "Awake", null), OnEnable = Find(t, "OnEnable", null), Start = Find(t, "Start", null),
                FixedUpdate = Find(t, "FixedUpdate", null), Update = Find(t, "Update", null), LateUpdate = Find(t, "LateUpdate", null),
                OnDisable = Find(t, "OnDisable", null), OnDestroy = Find(t, "OnDestroy", null),
            };
            i.OnCollisionEnter = Find(t, "OnCollisionEnter", typeof(Collision));
            if (i.OnCollisionEnter != null) i.collisionHasArg = true;
            else i.OnCollisionEnter = Find(t, "OnCollisionEnter", null);
            cache[t] = i;
            return i;
        }

        static MethodInfo Find(Type t, string name, Type arg)
        {
            for (Type x = t; x != null && x != typeof(MonoBehaviour) && x != typeof(object); x = x.BaseType)
                foreach (var m in x.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    var ps = m.GetParameters();
                    if (arg == null ? ps.Length == 0 : ps.Length == 1 && ps[0].ParameterType == arg) return m;
                }
            return null;
        }

        internal static object Call(MonoBehaviour b, MethodInfo m, object arg = null, bool hasArg = false)
        {
            if (m == null) return null;
            try { return m.Invoke(b, hasArg ? new[] { arg } : noArgs); }
            catch (TargetInvocationException e) { Log(e.InnerException ?? e); }
            catch (Exception e) { Log(e); }
            return null;
        }

        internal static object CallByName(MonoBehaviour b, string name, object value)
        {
            Type t = b.GetType();
            if (!byName.TryGetValue((t, name), out var m))
            {
                m = null;
                for (Type x = t; x != null && m == null && x != typeof(object); x = x.BaseType)
                    foreach (var mi in x.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (mi.Name == name && !mi.IsGenericMethodDefinition && mi.GetParameters().Length <= 1) { m = mi; break; }
                byName[(t, name)] = m;
            }
            // A method name that is not found is skipped without any message, whereas Unity logs
            // an error that the invoked method couldn't be called.
            if (m == null) return null;
            return m.GetParameters().Length == 1 ? Call(b, m, value, true) : Call(b, m);
        }

        internal static void Log(Exception e) => Console.Error.WriteLine(e.ToString());
    }

    // Awake/OnEnable/OnDisable/OnDestroy sequencing on activation changes and destruction.
    internal static class Activation
    {
        internal static void Activate(GameObject g)
        {
            if (!g.IsLive) return;
            ActivateTree(g);
        }

        static void ActivateTree(GameObject g)
        {
            if (g.destroyed || !g.activeSelfRaw) return;
            foreach (var c in g.components.ToArray())
            {
                if (!g.IsLive) return;
                ActivateComponent(c);
            }
            foreach (var child in g.transform.children.ToArray())
            {
                if (!g.IsLive) return;
                ActivateTree(child.gameObject);
            }
        }

        internal static void ActivateComponent(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.destroyed) return;
            var info = Messages.For(mb.GetType());
            if (!mb.awoken)
            {
                mb.awoken = true;
                Frames.Register(mb);
                Messages.Call(mb, info.Awake);
            }
            if (mb.enabledRaw && !mb.enableCalled && !mb.destroyed && mb.go.IsLive)
            {
                mb.enableCalled = true;
                Messages.Call(mb, info.OnEnable);
            }
        }

        // OnDisable for every behaviour in the subtree that had OnEnable; stops their coroutines.
        internal static void Deactivate(GameObject g)
        {
            foreach (var c in g.components.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed)
                {
                    Frames.StopAll(mb, false);
                    if (mb.enableCalled)
                    {
                        mb.enableCalled = false;
                        Messages.Call(mb, Messages.For(mb.GetType()).OnDisable);
                    }
                }
            foreach (var child in g.transform.children.ToArray())
                if (child.gameObject.activeSelfRaw) Deactivate(child.gameObject);
        }

        internal static void DestroyGameObject(GameObject g)
        {
            if (g.destroyed) return;
            Deactivate(g);
            var all = new List<GameObject>();
            Collect(g, all);
            foreach (var x in all)
                foreach (var c in x.components.ToArray())
                    if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed)
                        Messages.Call(mb, Messages.For(mb.GetType()).OnDestroy);
            foreach (var x in all)
            {
                foreach (var c in x.components.ToArray())
                {
                    if (c.destroyed) continue;
                    c.destroyed = true;
                    c.OnRemovedInternal();
                    if (c is MonoBehaviour mb) Frames.Unregister(mb);
                }
                x.destroyed = true;
                GameObject.All.Remove(x);
            }
            g.transform.SetParentRaw(null);
        }

        static void Collect(GameObject g, List<GameObject> into)
        {
            into.Add(g);
            foreach (var c in g.transform.children) Collect(c.gameObject, into);
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is Transform)
            {
                Console.Error.WriteLine("Destroying the Transform component is not allowed; destroy the GameObject instead.");
                return;
            }
            if (c is MonoBehaviour mb)
            {
                if (mb.enableCalled)
                {
                    mb.enableCalled = false;
                    Messages.Call(mb, Messages.For(mb.GetType()).OnDisable);
                }
                if (mb.awoken) Messages.Call(mb, Messages.For(mb.GetType()).OnDestroy);
                Frames.Unregister(mb);
            }
            c.destroyed = true;
            c.go.components.Remove(c);
            c.OnRemovedInternal();
        }
    }
}
