// Stand-in for Unity's player loop (no Unity counterpart as a class): the host, tests and other stand-ins drive
// it. One RunFrame is one frame: posted continuations, pending Starts, Updates, update actions (R3 and UniTask
// waits), coroutines, LateUpdates, end-of-frame actions, destroys. It also sends the lifecycle messages
// (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy), found by name as Unity finds them.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using R3;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        sealed class LoopContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => _posted.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Post(_ => { try { d(state); } finally { done.Set(); } }, null);
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;
        }

        sealed class FrameProvider : R3.FrameProvider
        {
            public override long GetFrameCount() => Time.frameCount;

            public override void Register(IFrameRunnerWorkItem callback) => AddUpdateAction(() => callback.MoveNext(Time.frameCount));
        }

        static readonly ConcurrentQueue<(SendOrPostCallback, object)> _posted = new();
        static readonly List<GameObject> _objects = new();
        static readonly List<MonoBehaviour> _live = new();
        static readonly List<MonoBehaviour> _pendingStart = new();
        static readonly List<Func<bool>> _updateActions = new();
        static readonly List<Action> _endOfFrameActions = new();
        static readonly List<Coroutine> _coroutines = new();
        static readonly List<Object> _toDestroy = new();
        static readonly Dictionary<(Type, string), MethodInfo> _messages = new();
        static readonly Dictionary<int, (string name, bool activated)> _scenes = new() { [0] = ("DontDestroyOnLoad", true) };
        static int _nextSceneHandle = 1;
        static int _mainThreadId = -1;
        static Scene? _buildScene;
        static Scene _activeScene;

        static EngineLoop()
        {
            ObservableSystem.DefaultFrameProvider = new FrameProvider();
            ObservableSystem.RegisterUnhandledExceptionHandler(Debug.LogException);
        }

        public static SynchronizationContext Context { get; } = new LoopContext();

        public static bool IsMainThread => _mainThreadId == -1 || Thread.CurrentThread.ManagedThreadId == _mainThreadId;

        /// <summary>Set by Application.Quit; the host stops running frames.</summary>
        public static bool HasQuit { get; internal set; }

        /// <summary>Every live GameObject, roots and children, in creation order.</summary>
        public static IReadOnlyList<GameObject> AllObjects => _objects;

        public static void AddUpdateAction(Func<bool> step)
        {
            lock (_updateActions) _updateActions.Add(step);
        }

        public static void AddEndOfFrameAction(Action action)
        {
            lock (_endOfFrameActions) _endOfFrameActions.Add(action);
        }

        #region Frame

        public static void RunFrame(float deltaTime)
        {
            _mainThreadId = Thread.CurrentThread.ManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(Context);
            Application.isPlaying = true;
            Time.Advance(deltaTime);

            for (int n = _posted.Count; n > 0 && _posted.TryDequeue(out var item); n--)
            {
                Guard(() => item.Item1(item.Item2));
            }

            var starting = _pendingStart.ToArray();
            _pendingStart.Clear();
            foreach (var mb in starting)
            {
                if (mb._isDestroyed || mb._started) continue;
                if (!mb.isActiveAndEnabled) continue;
                mb._started = true;
                Send(mb, "Start");
            }

            // Update, like LateUpdate below, goes through behaviours in the order they woke, so
            // DefaultExecutionOrder ranks them only within one Wake batch; Unity orders every
            // Update call by script execution order.
            foreach (var mb in _live.ToArray())
            {
                if (mb._started && !mb._isDestroyed && mb.isActiveAndEnabled) Send(mb, "Update");
            }

            Func<bool>[] actions;
            lock (_updateActions) actions = _updateActions.ToArray();
            foreach (var action in actions)
            {
                bool keep = false;
                Guard(() => keep = action());
                if (!keep) lock (_updateActions) _updateActions.Remove(action);
            }

            foreach (var c in _coroutines.ToArray()) StepIfReady(c);
            _coroutines.RemoveAll(c => c._isDone);

            foreach (var mb in _live.ToArray())
            {
                if (mb._started && !mb._isDestroyed && mb.isActiveAndEnabled) Send(mb, "LateUpdate");
            }

            for (int guard = 0; guard < 100; guard++)
            {
                Action[] endActions;
                lock (_endOfFrameActions)
                {
                    if (_endOfFrameActions.Count == 0) break;
                    endActions = _endOfFrameActions.ToArray();
                    _endOfFrameActions.Clear();
                }
                foreach (var a in endActions) Guard(a);
            }

            // Scheduled destroys happen after the end-of-frame actions, so those actions still see
            // the objects; Unity destroys them after the Update loop, before rendering and its end
            // of frame.
            var destroying = _toDestroy.ToArray();
            _toDestroy.Clear();
            foreach (var o in destroying) DestroyNow(o);

            if (HasQuit)
            {
                // On quit the remaining roots are destroyed with no OnApplicationQuit message,
                // which Unity sends to behaviours before the player quits.
                foreach (var go in _objects.Where(o => o.transform.parent == null).Reverse().ToArray()) DestroyNow(go);
                Application.isPlaying = false;
            }
        }

        /// <summary>Tests: destroys every object and starts a new world with time at zero.</summary>
        public static void Reset()
        {
            foreach (var go in _objects.Where(o => o.transform.parent == null).Reverse().ToArray()) DestroyNow(go);
            _objects.Clear();
            _live.Clear();
            _pendingStart.Clear();
            lock (_updateActions) _updateActions.Clear();
            lock (_endOfFrameActions) _endOfFrameActions.Clear();
            _coroutines.Clear();
            _toDestroy.Clear();
            while (_posted.TryDequeue(out _)) { }
            _scenes.Clear();
            _scenes[0] = ("DontDestroyOnLoad", true);
            _buildScene = null;
            _activeScene = default;
            HasQuit = false;
            Application.isPlaying = false;
            Time.Reset();
        }

        static void Guard(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        #endregion

        #region Scenes

        /// <summary>
        /// Creates a scene and runs build with it as the scene new objects go to. Its objects exist but do not wake
        /// until ActivateScene.
        /// </summary>
        public static Scene CreateScene(string name, Action<Scene> build)
        {
            var scene = new Scene(_nextSceneHandle++);
            _scenes[scene.handle] = (name, false);
            var previous = _buildScene;
            _buildScene = scene;
            try { build(scene); }
            finally { _buildScene = previous; }
            return scene;
        }

        public static void ActivateScene(Scene scene)
        {
            if (!_scenes.TryGetValue(scene.handle, out var data) || data.activated) return;
            _scenes[scene.handle] = (data.name, true);
            if (_activeScene.handle == 0) _activeScene = scene;
            var roots = _objects.Where(o => o.transform.parent == null && o.scene == scene).ToArray();
            Wake(roots.SelectMany(Hierarchy).ToList());
        }

        public static void UnloadScene(Scene scene)
        {
            foreach (var go in _objects.Where(o => o.transform.parent == null && o.scene == scene).Reverse().ToArray()) DestroyNow(go);
            if (_scenes.Remove(scene.handle)) SceneManager.RaiseSceneUnloaded(scene);
            if (_activeScene == scene) _activeScene = default;
        }

        internal static string SceneName(int handle) => _scenes.TryGetValue(handle, out var d) ? d.name : string.Empty;

        internal static bool SceneIsLoaded(int handle) => _scenes.TryGetValue(handle, out var d) && d.activated;

        internal static bool SceneExists(int handle) => _scenes.ContainsKey(handle);

        internal static Scene CreationScene => _buildScene ?? _activeScene;

        #endregion

        #region Lifecycle

        internal static void Register(GameObject go) => _objects.Add(go);

        static IEnumerable<GameObject> Hierarchy(GameObject go) =>
            new[] { go }.Concat(go.transform._children.ToArray().SelectMany(c => Hierarchy(c.gameObject)));

        internal static void WakeHierarchy(GameObject go) => Wake(Hierarchy(go).ToList());

        static int ExecutionOrder(Type t) => t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;

        static void Wake(List<GameObject> objects)
        {
            var behaviours = objects.SelectMany(o => o._components.OfType<MonoBehaviour>()).OrderBy(mb => ExecutionOrder(mb.GetType())).ToList();
            foreach (var mb in behaviours) Refresh(mb);
        }

        /// <summary>Sends whichever of Awake, OnEnable and OnDisable the behaviour's state now calls for.</summary>
        static void Refresh(MonoBehaviour mb)
        {
            if (mb._isDestroyed || mb.gameObject == null) return;
            var go = mb.gameObject;
            bool active = go.activeInHierarchy;
            if (active && !mb._awoken)
            {
                mb._awoken = true;
                _live.Add(mb);
                Send(mb, "Awake");
                if (mb._isDestroyed) return;
                active = go.activeInHierarchy;
            }
            if (!mb._awoken) return;
            bool enabled = active && mb._enabled;
            if (enabled && !mb._onEnableCalled)
            {
                mb._onEnableCalled = true;
                Send(mb, "OnEnable");
                if (!mb._started) _pendingStart.Add(mb);
            }
            else if (!enabled && mb._onEnableCalled)
            {
                mb._onEnableCalled = false;
                if (!go.activeInHierarchy) StopCoroutines(c => c._owner == mb);
                Send(mb, "OnDisable");
            }
        }

        internal static void OnActiveChanged(GameObject go, bool active)
        {
            var list = Hierarchy(go).ToList();
            if (active) Wake(list);
            else foreach (var mb in list.SelectMany(o => o._components.OfType<MonoBehaviour>()).ToList()) Refresh(mb);
        }

        internal static void OnEnabledChanged(Behaviour b)
        {
            if (b is MonoBehaviour mb) Refresh(mb);
        }

        static void Send(MonoBehaviour mb, string message)
        {
            var type = mb.GetType();
            MethodInfo method;
            lock (_messages)
            {
                if (!_messages.TryGetValue((type, message), out method))
                {
                    for (var t = type; t != null && t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
                    {
                        method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    }
                    _messages[(type, message)] = method;
                }
            }
            if (method == null) return;
            try
            {
                var result = method.Invoke(mb, null);
                if (result is IEnumerator routine) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void ScheduleDestroy(Object obj)
        {
            if (!_toDestroy.Contains(obj)) _toDestroy.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj._isDestroyed) return;
            switch (obj)
            {
                case GameObject go:
                    var all = Hierarchy(go).ToList();
                    foreach (var mb in all.SelectMany(o => o._components.OfType<MonoBehaviour>()).ToList())
                    {
                        if (mb._onEnableCalled) { mb._onEnableCalled = false; Send(mb, "OnDisable"); }
                    }
                    foreach (var o in all)
                    {
                        foreach (var c in o._components.ToList()) DestroyComponent(c);
                        o._isDestroyed = true;
                        _objects.Remove(o);
                    }
                    go.transform._parent?._children.Remove(go.transform);
                    break;
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    if (c is MonoBehaviour mb2 && mb2._onEnableCalled) { mb2._onEnableCalled = false; Send(mb2, "OnDisable"); }
                    DestroyComponent(c);
                    c.gameObject?._components.Remove(c);
                    break;
                default:
                    obj._isDestroyed = true;
                    break;
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c._isDestroyed) return;
            if (c is MonoBehaviour mb)
            {
                StopCoroutines(co => co._owner == mb);
                if (mb._awoken) Send(mb, "OnDestroy");
                _live.Remove(mb);
            }
            c._isDestroyed = true;
            if (c._onDestroy != null)
            {
                foreach (var d in c._onDestroy.ToArray()) Guard(d.Dispose);
                c._onDestroy = null;
            }
        }

        #endregion

        #region Coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            Step(c);
            if (!c._isDone) _coroutines.Add(c);
            return c;
        }

        internal static void StopCoroutines(Predicate<Coroutine> match)
        {
            foreach (var c in _coroutines.Where(c => match(c))) c._isDone = true;
            _coroutines.RemoveAll(match);
        }

        static void StepIfReady(Coroutine c)
        {
            if (c._isDone) return;
            if (c._owner._isDestroyed) { c._isDone = true; return; }
            bool ready = c._waitingOn switch
            {
                null => true,
                Coroutine other => other._isDone,
                AsyncOperation op => op.isDone,
                float until => Time.time >= until,
                _ => true,
            };
            if (ready) Step(c);
        }

        static void Step(Coroutine c)
        {
            c._waitingOn = null;
            try
            {
                while (c._stack.Count > 0)
                {
                    var top = c._stack.Peek();
                    if (!top.MoveNext()) { c._stack.Pop(); continue; }
                    switch (top.Current)
                    {
                        case IEnumerator nested:
                            c._stack.Push(nested);
                            continue;
                        case WaitForSeconds w:
                            c._waitingOn = Time.time + w._seconds;
                            return;
                        case null:
                        // WaitForEndOfFrame resumes with the plain yields, in the coroutine step
                        // of the next frame; in Unity it resumes at the end of the current frame,
                        // after rendering.
                        case WaitForEndOfFrame:
                            return;
                        default:
                            c._waitingOn = top.Current;
                            return;
                    }
                }
            }
            catch (Exception e) { Debug.LogException(e); }
            c._isDone = true;
        }

        #endregion

        #region Start up

        /// <summary>Runs every static [RuntimeInitializeOnLoadMethod] of the given assemblies, as the player does at start.</summary>
        public static void RunRuntimeInitializeMethods(params Assembly[] assemblies)
        {
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()))
            {
                foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every marked method runs here in type order, whatever its loadType; Unity
                    // runs each at its own point, for example BeforeSceneLoad before the first
                    // scene's Awake calls and AfterSceneLoad after them.
                    if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))) m.Invoke(null, null);
                }
            }
        }

        #endregion
    }
}
