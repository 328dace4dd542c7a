// Stand-in for Unity (UnityEngine): the player loop that Unity runs natively — object registry, lifecycle
// messages in [DefaultExecutionOrder] order, frames, coroutines, deferred destruction and scene loading.
// Not a Unity API: the host and the tests drive the game through it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Keeps all GameObjects in one static list in creation order, which together with
    /// [DefaultExecutionOrder] fixes the order of messages. Step advances Time, then sends Start,
    /// Update, coroutine steps and LateUpdate to running behaviours. It then ticks the UI, empties
    /// the destroy queue and loads any requested scene. Lifecycle methods are found by reflection
    /// as parameterless instance methods and cached per type and name.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<string, Action> sceneBuilders = new Dictionary<string, Action>();
        private static readonly Dictionary<int, string> scenePaths = new Dictionary<int, string>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private const int DontDestroyScene = -1;
        private static int sequence, nextScene = 1;
        private static string pendingScene;

        internal static int ActiveSceneHandle { get; private set; }
        /// <summary>Every exception a lifecycle message threw (Unity logs them and goes on).</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();
        /// <summary>How many scenes have been loaded; a new scene's Start runs in the frame after its load.</summary>
        public static int SceneLoads { get; private set; }
        /// <summary>Set by Application.Quit.</summary>
        public static bool QuitRequested { get; internal set; }
        /// <summary>Called at the end of each frame for the UI scheduler (unscaled milliseconds).</summary>
        public static Action<long> UiTick;

        internal static int NextSequence() => ++sequence;
        internal static void Register(GameObject go) => objects.Add(go);

        /// <summary>Registers the code that builds the scene saved under that path.</summary>
        public static void RegisterScene(string path, Action build) => sceneBuilders[path] = build;

        /// <summary>Objects outside any scene: prefabs and their children never run.</summary>
        public static GameObject NewPrefab(string name) => new GameObject(name, 0);

        /// <summary>Forgets every object, scene and pending action (a fresh player).</summary>
        public static void Reset()
        {
            foreach (var go in objects.ToArray()) if (go && !go.transform.parent && go.sceneHandle != 0) DestroyNow(go);
            objects.Clear(); destroyQueue.Clear(); coroutines.Clear(); scenePaths.Clear(); Exceptions.Clear();
            pendingScene = null; ActiveSceneHandle = 0; QuitRequested = false;
            Time.Reset();
            InputSystem.Mouse.current = new InputSystem.Mouse();
            InputSystem.Keyboard.current = new InputSystem.Keyboard();
            UIElements.UIScheduler.Reset();
        }

        internal static Scene SceneOf(GameObject go)
        {
            var t = go.transform;
            while (t.parent) t = t.parent;
            int handle = t.gameObject.sceneHandle;
            if (handle == DontDestroyScene) return new Scene(handle, "DontDestroyOnLoad");
            return scenePaths.TryGetValue(handle, out var path) ? new Scene(handle, path) : default;
        }
        internal static Scene ActiveScene => scenePaths.TryGetValue(ActiveSceneHandle, out var path) ? new Scene(ActiveSceneHandle, path) : default;
        internal static int RootIndex(GameObject go) => objects.Where(o => !o.transform.parent && o.sceneHandle == go.sceneHandle).ToList().IndexOf(go);

        internal static bool RequestScene(string path)
        {
            if (!sceneBuilders.ContainsKey(path))
            {
                Debug.LogError("Scene '" + path + "' couldn't be loaded: no scene is built under that path.");
                return false;
            }
            pendingScene = path;
            return true;
        }

        /// <summary>Replaces the active scene at once by running the builder registered for the path.</summary>
        public static void LoadScene(string path)
        {
            if (!sceneBuilders.TryGetValue(path, out var build)) throw new ArgumentException("No scene registered under " + path);
            foreach (var go in objects.ToArray())
                if (!go.destroyed && !go.transform.parent && go.sceneHandle == ActiveSceneHandle && go.sceneHandle != 0) DestroyNow(go);
            scenePaths.Remove(ActiveSceneHandle);
            ActiveSceneHandle = nextScene++;
            scenePaths[ActiveSceneHandle] = path;
            SceneLoads++;
            build();
        }

        internal static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // A child object is left as it is, with no message, while Unity logs a warning that
            // DontDestroyOnLoad only works for root GameObjects.
            if (go && !go.transform.parent) go.sceneHandle = DontDestroyScene;
        }

        // ---------------------------------------------------------------- lifecycle
        private static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        private static int Order(Type type)
        {
            if (orders.TryGetValue(type, out int order)) return order;
            var attribute = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            return orders[type] = attribute?.order ?? 0;
        }

        private static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var method)) return method;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = method;
        }

        internal static void Send(Component component, string name)
        {
            var method = Message(component.GetType(), name);
            if (method == null) return;
            try
            {
                var result = method.Invoke(component, null);
                if (result is IEnumerator routine && component is MonoBehaviour behaviour) StartCoroutine(behaviour, routine);
            }
            catch (TargetInvocationException e) { Log(e.InnerException); }
        }

        private static void Log(Exception e)
        {
            Exceptions.Add(e);
            Debug.LogException(e);
        }

        /// <summary>Sends Awake, OnEnable and OnDisable where an object's activity changed.</summary>
        internal static void Refresh(GameObject root, Component only = null)
        {
            var list = new List<Component>();
            if (only != null) list.Add(only);
            else foreach (var t in root.GetComponentsInChildren<Transform>(true)) list.AddRange(t.gameObject.components);
            foreach (var c in list.Select((c, i) => (c, i)).OrderBy(p => Order(p.c.GetType())).ThenBy(p => p.i).Select(p => p.c).ToList())
            {
                if (c.destroyed || c is Transform) continue;
                var go = c.gameObject;
                if (go.Running && !c.awoken) { c.awoken = true; Send(c, "Awake"); }
                bool active = !c.destroyed && go.Running && (!(c is Behaviour b) || b.enabled);
                if (active && !c.enabledState) { c.enabledState = true; Send(c, "OnEnable"); }
                else if (!active && c.enabledState) { c.enabledState = false; Send(c, "OnDisable"); }
            }
        }

        // ---------------------------------------------------------------- destruction
        internal static void QueueDestroy(Object obj) { if (obj) destroyQueue.Add(obj); }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                var all = go.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList();
                // Every component gets OnDisable, then OnDestroy, while its siblings are still alive.
                var parts = all.SelectMany(g => g.components.ToArray()).ToList();
                foreach (var c in parts) if (c.enabledState && !c.destroyed) { c.enabledState = false; Send(c, "OnDisable"); }
                foreach (var c in parts) Teardown(c);
                if (go.transform.parent) go.transform.parent.children.Remove(go.transform);
                foreach (var g in all) { g.destroyed = true; objects.Remove(g); }
            }
            else if (obj is Component component)
            {
                // Destroying a Transform does nothing here and shows no message, whereas Unity
                // logs an error that destroying the transform component is not permitted.
                if (component is Transform) return;
                Teardown(component);
                component.gameObject.components.Remove(component);
            }
            else obj.destroyed = true;
        }

        private static void Teardown(Component c)
        {
            if (c.destroyed) return;
            if (c.enabledState) { c.enabledState = false; Send(c, "OnDisable"); }
            if (c.awoken) Send(c, "OnDestroy");
            c.destroyed = true;
        }

        // ---------------------------------------------------------------- finding
        internal static T FindAll<T>(bool first, List<T> found = null) where T : Object
        {
            foreach (var go in objects.ToArray())
            {
                if (!go.Running) continue;
                foreach (var c in go.components)
                    if (c is T match && !c.destroyed && (!(c is Behaviour b) || b.enabled))
                    {
                        if (first) return match;
                        found.Add(match);
                    }
            }
            return null;
        }

        // ---------------------------------------------------------------- coroutines
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        private static void Advance(Coroutine c)
        {
            try
            {
                if (!c.routine.MoveNext()) { c.done = true; return; }
            }
            catch (Exception e) { c.done = true; Log(e); return; }
            // Only WaitForSeconds delays a coroutine here. Any other yielded value, such as
            // another Coroutine or WaitForEndOfFrame, resumes it on the next Step right after
            // Update. Unity instead waits for a yielded Coroutine to finish and resumes after
            // WaitForEndOfFrame at the end of the frame.
            c.resumeAt = c.routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : float.NegativeInfinity;
        }

        // ---------------------------------------------------------------- frames
        /// <summary>Runs one frame: Start, Update, coroutines, LateUpdate, UI, then destruction and scene loads.</summary>
        public static void Step(float seconds)
        {
            Time.Advance(seconds);
            var running = Behaviours();
            foreach (var b in running) if (!b.started && b.enabledState) { b.started = true; Send(b, "Start"); }
            foreach (var b in running) if (b.started && b.enabledState) Send(b, "Update");
            foreach (var c in coroutines.ToArray())
            {
                if (c.done || !c.owner || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
                bool frameWait = float.IsNegativeInfinity(c.resumeAt);
                if (frameWait || Time.time >= c.resumeAt) Advance(c);
            }
            coroutines.RemoveAll(c => c.done);
            foreach (var b in Behaviours()) if (b.started && b.enabledState) Send(b, "LateUpdate");
            UiTick?.Invoke((long)(Time.unscaledTime * 1000));
            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (var obj in batch) DestroyNow(obj);
            }
            if (pendingScene != null)
            {
                var path = pendingScene;
                pendingScene = null;
                LoadScene(path);
            }
        }

        /// <summary>Runs frames of the given length for that much unscaled time.</summary>
        public static void Run(float seconds, float frame = 1f / 30f)
        {
            for (float t = 0; t < seconds - 1e-4f; t += frame) Step(frame);
        }

        private static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in objects.ToArray())
                if (go.Running)
                    foreach (var c in go.components)
                        if (c is MonoBehaviour b && b.enabledState) list.Add(b);
            return list.Select((b, i) => (b, i)).OrderBy(p => Order(p.b.GetType())).ThenBy(p => p.i).Select(p => p.b).ToList();
        }
    }
}
