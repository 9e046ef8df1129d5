// Stand-in for UnityEngine (engine core): the engine's part — frame loop, scenes, prefabs, messages, destroys, main-thread queue, simulated time.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Engine
    {
        public const float FrameTime = 1f / 60f;

        static bool initialized;
        static MainThreadContext context;
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        static readonly Dictionary<string, Func<GameObject>> prefabBuilders = new Dictionary<string, Func<GameObject>>();
        static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
        static readonly List<(Object obj, double at)> destroys = new List<(Object, double)>();
        static readonly List<Func<bool>> ticks = new List<Func<bool>>();

        internal static long frame;
        internal static double Now => frame / 60.0;

        public static event Action<float> Advance;

        public static void Initialize()
        {
            context ??= new MainThreadContext();
            context.thread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(context);
            if (initialized) return;
            initialized = true;
            R3.ObservableSystem.DefaultTimeProvider = new FrameTimeProvider();
            PlayerPrefs.Load();
        }

        public static void RegisterScene(string address, Action build) => scenes[address] = build;
        public static void RegisterPrefab(string address, Func<GameObject> build) => prefabBuilders[address] = build;

        // Builds a scene now and makes it the active scene; messages are sent once it is built.
        public static void LoadScene(string name, Action build)
        {
            foreach (var root in SceneData.Active.roots.ToList()) DestroyNow(root);
            var scene = new SceneData { name = name, held = true };
            SceneData.Active = scene;
            var outer = SceneData.Building;
            SceneData.Building = null;
            try { build?.Invoke(); }
            finally { SceneData.Building = outer; scene.held = false; }
            foreach (var root in scene.roots.ToList()) Messages.Refresh(root);
        }

        internal static bool HasScene(string address) => scenes.ContainsKey(address);
        internal static void LoadRegisteredScene(string address) => LoadScene(address, scenes[address]);

        // A template of no scene: no messages, never found.
        public static GameObject CreatePrefab(Func<GameObject> build)
        {
            var outer = SceneData.Building;
            SceneData.Building = SceneData.Prefab;
            try { return build(); }
            finally { SceneData.Building = outer; }
        }

        internal static GameObject Prefab(string address)
        {
            if (!prefabs.TryGetValue(address, out var p))
                prefabs[address] = p = CreatePrefab(prefabBuilders[address]);
            return p;
        }

        public static IEnumerable<GameObject> RootObjects =>
            SceneData.Active.roots.Concat(SceneData.DontDestroy.roots).Where(g => g != null).ToList();

        public static void RunFrame()
        {
            Initialize();
            frame++;
            Time.frameCount = (int)frame;
            Time.time = (float)Now;

            // Start for everything enabled since the last frame (and whatever those Starts enable).
            while (pendingStart.Count > 0)
            {
                var batch = pendingStart.ToList();
                pendingStart.Clear();
                foreach (var mb in batch)
                    if (mb != null && !mb.started && mb.isActiveAndEnabled && Messages.Live(mb.gameObject) && !Dying(mb))
                    {
                        mb.started = true;
                        Messages.Send(mb, "Start");
                    }
            }

            foreach (var root in RootObjects)
                foreach (var go in root.transform.Walk())
                    foreach (var mb in go.components.OfType<MonoBehaviour>().ToList())
                        if (mb.started && mb.isActiveAndEnabled) Messages.Send(mb, "Update");

            try { Advance?.Invoke(Time.deltaTime); }
            catch (Exception e) { Debug.LogException(e); }

            foreach (var tick in ticks.ToList())
            {
                bool done;
                try { done = tick(); }
                catch (Exception e) { Debug.LogException(e); done = true; }
                if (done) ticks.Remove(tick);
            }

            context.Drain();

            var due = destroys.Where(d => d.at <= Now + 1e-9).ToList();
            foreach (var d in due)
            {
                destroys.Remove(d);
                DestroyNow(d.obj);
            }
        }

        // Destroyed at the end of this frame (e.g. a duplicate destroying itself in Awake): no Start.
        static bool Dying(Component c) => destroys.Any(d => d.at <= Now + 1e-9 &&
            (ReferenceEquals(d.obj, c) || d.obj is GameObject g && g.transform.Walk().Contains(c.gameObject)));

        // Checked once a frame after Advance until it returns true.
        internal static void AddTick(Func<bool> tick) => ticks.Add(tick);

        internal static void PendingStart(MonoBehaviour mb) => pendingStart.Add(mb);

        internal static void QueueDestroy(Object obj, float t) => destroys.Add((obj, Now + t));

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (var g in go.transform.Walk().ToList())
                    foreach (var c in g.components.ToList()) DestroyComponent(c);
                var t = go.transform;
                if (t.parentTr != null) t.parentTr.children.Remove(t);
                else go.sceneData?.roots.Remove(go);
                foreach (var g in t.Walk().ToList()) g.destroyed = true;
            }
            else if (obj is Transform tr) DestroyNow(tr.gameObject);
            else if (obj is Component c)
            {
                DestroyComponent(c);
                c.go.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (mb.onEnabledSent) { mb.onEnabledSent = false; Messages.Send(mb, "OnDisable"); }
                if (mb.awoken) Messages.Send(mb, "OnDestroy");
            }
            c.destroyed = true;
        }
    }

    public static class Time
    {
        public static float deltaTime => Engine.FrameTime;
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    // A scene's root list; Prefab is the place of templates, DontDestroy the persistent one.
    internal sealed class SceneData
    {
        public string name;
        public bool held;
        public readonly List<GameObject> roots = new List<GameObject>();

        public static SceneData Active = new SceneData { name = "" };
        public static readonly SceneData DontDestroy = new SceneData { name = "DontDestroyOnLoad" };
        public static readonly SceneData Prefab = new SceneData { name = "", held = true };
        public static SceneData Building;
        public static SceneData Target => Building ?? Active;
    }

    // Unity's messages, called through reflection (any access).
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static bool Live(GameObject go) => go.sceneData != null && !go.sceneData.held;

        public static void Send(MonoBehaviour mb, string message)
        {
            var type = mb.GetType();
            if (!cache.TryGetValue((type, message), out var m))
            {
                for (var t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                cache[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        // Brings each behaviour under go in line with its active state: Awake, OnEnable, OnDisable.
        public static void Refresh(GameObject go)
        {
            if (!Live(go)) return;
            foreach (var g in go.transform.Walk())
                foreach (var mb in g.components.OfType<MonoBehaviour>().ToList())
                {
                    if (mb.destroyed) continue;
                    if (g.activeInHierarchy && !mb.awoken)
                    {
                        mb.awoken = true;
                        Send(mb, "Awake");
                    }
                    if (g.activeInHierarchy && mb.enabled && !mb.destroyed && Live(g))
                    {
                        if (mb.onEnabledSent) continue;
                        mb.onEnabledSent = true;
                        Send(mb, "OnEnable");
                        if (!mb.started) Engine.PendingStart(mb);
                    }
                    else if (mb.onEnabledSent)
                    {
                        mb.onEnabledSent = false;
                        Send(mb, "OnDisable");
                    }
                }
        }
    }

    // The main thread's queue: Post/Send from any thread, run in the frame loop's drain step.
    internal sealed class MainThreadContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback cb, object state)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
        internal Thread thread;

        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == thread) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Post(s => { try { d(s); } finally { done.Set(); } }, state);
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;

        public void Drain()
        {
            while (queue.TryDequeue(out var item))
            {
                try { item.cb(item.state); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    // R3's clock: timestamps and timers on simulated frame time.
    internal sealed class FrameTimeProvider : TimeProvider
    {
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => (long)Math.Round(Engine.Now * TimeSpan.TicksPerSecond);
        public override ITimer CreateTimer(TimerCallback callback, object state, TimeSpan dueTime, TimeSpan period) =>
            new FrameTimer(callback, state, dueTime, period);

        sealed class FrameTimer : ITimer
        {
            readonly TimerCallback callback;
            readonly object state;
            double due = double.PositiveInfinity, period;
            bool disposed;

            public FrameTimer(TimerCallback callback, object state, TimeSpan dueTime, TimeSpan period)
            {
                this.callback = callback;
                this.state = state;
                Change(dueTime, period);
                Engine.AddTick(Tick);
            }

            bool Tick()
            {
                if (disposed) return true;
                if (Engine.Now + 1e-9 < due) return false;
                due = period > 0 ? due + period : double.PositiveInfinity;
                callback(state);
                return false;
            }

            public bool Change(TimeSpan dueTime, TimeSpan period)
            {
                due = dueTime == Timeout.InfiniteTimeSpan ? double.PositiveInfinity : Engine.Now + dueTime.TotalSeconds;
                this.period = period == Timeout.InfiniteTimeSpan ? 0 : period.TotalSeconds;
                return true;
            }

            public void Dispose() => disposed = true;
            public System.Threading.Tasks.ValueTask DisposeAsync() { disposed = true; return default; }
        }
    }
}
