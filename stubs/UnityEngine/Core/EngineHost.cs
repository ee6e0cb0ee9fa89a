// Stand-in for the game engine: the player loop and the host API that starts and steps it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// The host's handle on the engine stand-in's player loop:
    ///   RegisterScene(string name, Action build) registers a scene (build index = registration order); build() creates its objects.
    ///   Boot() runs the [RuntimeInitializeOnLoadMethod] methods by load type and loads scene build index 0.
    ///   Step() runs one frame of 1/60 s: FixedUpdate, Update, coroutines, LateUpdate, OnGUI, end of frame, destroys.
    ///   Frame (frames stepped), QuitRequested and ExitCode (set by Application.Quit).
    ///   Reset() destroys everything and clears scenes, time, input and engine statics so that a test can boot again.
    ///   Input, seen by the next Step: KeyDown(KeyCode), KeyUp(KeyCode), MouseDown(int button), MouseUp(int button),
    ///   MouseMove(Vector2 position) in screen pixels with the origin at the BOTTOM-LEFT (as Input.mousePosition),
    ///   Scroll(float delta) (positive = wheel up), Type(string text) (Input.inputString and IMGUI KeyDown character events).
    ///   Down/Up edges are visible during exactly the next frame; IMGUI gets one event per queued input.
    /// </summary>
    public static class EngineHost
    {
        public const float FrameStep = 1f / 60f;

        static readonly List<GameObject> gameObjects = new List<GameObject>();
        static readonly List<Component> components = new List<Component>();
        static long sequence;
        static bool registryDirty;
        static int phaseVersion, builtVersion = -1;
        static readonly Dictionary<string, Component[]> phases = new Dictionary<string, Component[]>();
        static readonly List<Component> pendingStarts = new List<Component>();
        static int suspended;
        static List<Component> deferred = new List<Component>();
        static List<GameObject> deferredObjects = new List<GameObject>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly List<(Object obj, double at)> timedDestroys = new List<(Object, double)>();
        static readonly List<AsyncOperation> asyncOperations = new List<AsyncOperation>();
        static bool inEndOfFrame, quitNotified;
        internal static GameObject constructingOwner;

        /// <summary>Raised after the scripts' FixedUpdate in each fixed step (for the physics stand-in).</summary>
        internal static event Action FixedStepHook = Physics.SendTriggerMessages;
        /// <summary>Raised by Reset (for other parts of the engine stand-in that keep static state).</summary>
        internal static event Action ResetHook = Physics.ResetTriggers;

        public static int Frame { get; private set; }
        public static bool QuitRequested { get; internal set; }
        public static int ExitCode { get; internal set; }

        public static void RegisterScene(string name, Action build) => SceneManager.Register(name, build);

        // ---------------- Boot and frames ----------------

        public static void Boot()
        {
            var methods = InitializerMethods();
            foreach (var type in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad })
                RunInitializers(methods, type);
            SceneManager.LoadNow(0, LoadSceneMode.Single);
            RunInitializers(methods, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static List<(MethodInfo method, RuntimeInitializeLoadType type)> InitializerMethods()
        {
            try { Assembly.Load("SchoolMinecraft"); } catch (Exception) { }
            var found = new List<(MethodInfo, RuntimeInitializeLoadType)>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name = assembly.GetName().Name ?? "";
                if (assembly.IsDynamic || name.StartsWith("System") || name.StartsWith("Microsoft") || name.StartsWith("xunit") || name == "netstandard" || name == "mscorlib")
                    continue;
                System.Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types.Where(t => !t.ContainsGenericParameters))
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attribute != null && method.GetParameters().Length == 0) found.Add((method, attribute.loadType));
                    }
            }
            return found;
        }

        static void RunInitializers(List<(MethodInfo method, RuntimeInitializeLoadType type)> methods, RuntimeInitializeLoadType loadType)
        {
            foreach (var (method, type) in methods)
                if (type == loadType) Invoke(null, method, null);
        }

        /// <summary>Runs one frame.</summary>
        public static void Step()
        {
            Frame++;
            Time.BeginFrame();
            Input.BeginFrame();
            CompleteAsyncOperations();
            int fixedSteps = 0;
            // At most 8 fixed steps run in one frame, so after a long frame fixed time stays
            // behind frame time. Unity instead limits the catch-up through Time.maximumDeltaTime.
            while (Time.fixedTimeDouble + Time.fixedDeltaTime <= Time.timeAsDouble + 1e-9 && fixedSteps++ < 8)
            {
                Time.BeginFixedStep();
                RunStarts();
                RunPhase("FixedUpdate");
                FixedStepHook?.Invoke();
                Time.EndFixedStep();
            }
            RunStarts();
            RunPhase("Update");
            RunCoroutines(false);
            RunStarts();
            RunPhase("LateUpdate");
            RunGui();
            inEndOfFrame = true;
            RunCoroutines(true);
            inEndOfFrame = false;
            ProcessDestroys();
            // Only OnApplicationQuit runs here, once. Unity then also tears down every object,
            // calling OnDisable and OnDestroy, which this host leaves to Reset.
            if (QuitRequested && !quitNotified)
            {
                quitNotified = true;
                RunPhase("OnApplicationQuit", false);
            }
        }

        /// <summary>Destroys every object and clears the engine's static state, so that a test can boot again.</summary>
        public static void Reset()
        {
            foreach (var go in gameObjects.ToArray())
                if (!go.isDestroyed && go.transform != null && go.transform.parentTransform == null) DestroyNow(go);
            gameObjects.Clear();
            components.Clear();
            phases.Clear();
            pendingStarts.Clear();
            deferred.Clear();
            deferredObjects.Clear();
            suspended = 0;
            coroutines.Clear();
            destroyQueue.Clear();
            timedDestroys.Clear();
            asyncOperations.Clear();
            inEndOfFrame = quitNotified = false;
            Frame = 0;
            QuitRequested = false;
            ExitCode = 0;
            phaseVersion++;
            SceneManager.ResetState();
            Time.ResetState();
            Input.ResetState();
            Application.ResetState();
            Resources.ResetState();
            PlayerPrefs.ResetState();
            Random.ResetState();
            Event.current = null;
            ResetHook?.Invoke();
        }

        // ---------------- Input feeding (seen by the next frame) ----------------

        public static void KeyDown(KeyCode key) => Input.FeedKey(key, true);
        public static void KeyUp(KeyCode key) => Input.FeedKey(key, false);
        public static void MouseDown(int button) => Input.FeedMouseButton(button, true);
        public static void MouseUp(int button) => Input.FeedMouseButton(button, false);
        /// <summary>Moves the pointer to a screen position in pixels, origin at the bottom-left (as Input.mousePosition).</summary>
        public static void MouseMove(Vector2 position) => Input.FeedMouseMove(position);
        /// <summary>Turns the wheel; positive is up (away from the user).</summary>
        public static void Scroll(float delta) => Input.FeedScroll(delta);
        public static void Type(string text) => Input.FeedText(text);

        // ---------------- Registry ----------------

        internal static void RegisterGameObject(GameObject go)
        {
            go.sequence = ++sequence;
            go.sceneHandle = SceneManager.CreationSceneHandle;
            gameObjects.Add(go);
        }

        internal static IEnumerable<GameObject> LiveGameObjects()
        {
            for (int i = 0; i < gameObjects.Count; i++)
                if (!gameObjects[i].isDestroyed) yield return gameObjects[i];
        }

        internal static IEnumerable<Object> FindObjects(System.Type type, bool includeInactive)
        {
            if (type.IsAssignableFrom(typeof(GameObject)))
            {
                for (int i = 0; i < gameObjects.Count; i++)
                {
                    var go = gameObjects[i];
                    if (!go.isDestroyed && (includeInactive || go.activeInHierarchy)) yield return go;
                }
                if (type == typeof(GameObject)) yield break;
            }
            for (int i = 0; i < components.Count; i++)
            {
                var c = components[i];
                if (!c.isDestroyed && type.IsInstanceOfType(c) && (includeInactive || c.owner.activeInHierarchy)) yield return c;
            }
        }

        internal static int RootIndex(Transform t)
        {
            int index = 0;
            foreach (var go in LiveGameObjects())
            {
                if (go.transform == t) return index;
                if (go.transform.parentTransform == null && go.sceneHandle == t.owner.sceneHandle) index++;
            }
            return 0;
        }

        internal static void SetSceneRecursive(Transform t, int handle)
        {
            t.owner.sceneHandle = handle;
            foreach (var child in t.children) SetSceneRecursive(child, handle);
        }

        internal static Component CreateComponent(GameObject go, System.Type type)
        {
            var previous = constructingOwner;
            constructingOwner = go;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { constructingOwner = previous; }
            c.owner = go;
            c.sequence = ++sequence;
            if (c is Transform t)
            {
                var old = go.transform;
                if (old != null)
                {
                    t.TakeOver(old);
                    go.components[go.components.IndexOf(old)] = t;
                    old.isDestroyed = true;
                    registryDirty = true;
                }
                else go.components.Insert(0, t);
                go.transform = t;
            }
            else go.components.Add(c);
            components.Add(c);
            phaseVersion++;
            return c;
        }

        internal static Component AddComponent(GameObject go, System.Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface)
            {
                Debug.LogError("AddComponent asking for invalid type " + type);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type) && go.transform != null && type.IsInstanceOfType(go.transform)) return go.transform;
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var needed in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                    if (needed != null && !needed.IsAbstract && go.GetComponent(needed) == null) AddComponent(go, needed);
            var c = CreateComponent(go, type);
            Sync(c);
            return c;
        }

        // ---------------- Lifecycle ----------------

        internal static void Suspend() => suspended++;

        internal static void Resume()
        {
            if (--suspended > 0) return;
            var list = deferred.OrderBy(c => Info(c.GetType()).order).ToList();
            var objects = deferredObjects;
            deferred = new List<Component>();
            deferredObjects = new List<GameObject>();
            foreach (var c in list) Sync(c);
            foreach (var go in objects) if (!go.isDestroyed) RefreshHierarchy(go);
        }

        /// <summary>Brings a component's Awake/OnEnable/OnDisable state in line with its object's active state.</summary>
        internal static void Sync(Component c)
        {
            if (c.isDestroyed || c.owner == null) return;
            if (suspended > 0) { deferred.Add(c); return; }
            if (c.owner.activeInHierarchy)
            {
                if (!c.awoken)
                {
                    c.awoken = true;
                    Call(c, "Awake");
                    if (c.isDestroyed || !c.owner.activeInHierarchy) return;
                }
                if (c.WantsEnabled && !c.enabledState)
                {
                    c.enabledState = true;
                    if (!c.started && !c.startPending) { c.startPending = true; pendingStarts.Add(c); }
                    Call(c, "OnEnable");
                }
                else if (!c.WantsEnabled && c.enabledState) Disable(c, false);
            }
            else if (c.enabledState) Disable(c, true);
        }

        static void Disable(Component c, bool stopCoroutines)
        {
            c.enabledState = false;
            if (stopCoroutines && c is MonoBehaviour mb) StopAllCoroutines(mb);
            Call(c, "OnDisable");
        }

        internal static void SyncEnabled(Behaviour b)
        {
            if (b.owner != null && (b.awoken || suspended > 0)) Sync(b);
        }

        internal static void RefreshHierarchy(GameObject go)
        {
            if (suspended > 0) { deferredObjects.Add(go); return; }
            var list = new List<Component>();
            CollectComponents(go.transform, list);
            foreach (var c in list) Sync(c);
        }

        static void CollectComponents(Transform t, List<Component> list)
        {
            list.AddRange(t.owner.components);
            foreach (var child in t.children) CollectComponents(child, list);
        }

        static void RunStarts()
        {
            while (pendingStarts.Count > 0)
            {
                var batch = pendingStarts.OrderBy(c => Info(c.GetType()).order).ThenBy(c => c.sequence).ToList();
                pendingStarts.Clear();
                foreach (var c in batch)
                {
                    c.startPending = false;
                    if (c.isDestroyed || !c.enabledState || c.started) continue;
                    c.started = true;
                    object result = Call(c, "Start");
                    if (result is IEnumerator routine && c is MonoBehaviour mb) StartCoroutine(mb, routine);
                }
            }
        }

        static Component[] Phase(string name)
        {
            if (builtVersion != phaseVersion)
            {
                phases.Clear();
                builtVersion = phaseVersion;
            }
            if (!phases.TryGetValue(name, out var list))
            {
                // OrderBy is stable, so components that share an execution order run in creation
                // order. Unity makes no such promise.
                list = components.Where(c => !c.isDestroyed && Info(c.GetType()).Method(name) != null)
                    .OrderBy(c => Info(c.GetType()).order).ToArray();
                phases[name] = list;
            }
            return list;
        }

        static void RunPhase(string name, bool needsStart = true)
        {
            foreach (var c in Phase(name))
                if (!c.isDestroyed && c.enabledState && (c.started || !needsStart)) Call(c, name);
        }

        static void RunGui()
        {
            var list = Phase("OnGUI");
            // One Layout round comes first for the whole frame, and no Layout comes before each
            // input event or the Repaint. Unity sends a Layout event ahead of every other IMGUI
            // event.
            var rounds = new List<Event> { new Event(EventType.Layout) { screenPosition = Input.GuiMousePosition } };
            rounds.AddRange(Input.TakeGuiEvents());
            rounds.Add(new Event(EventType.Repaint) { screenPosition = Input.GuiMousePosition });
            foreach (var e in rounds)
            {
                Event.current = e;
                if (list.Length == 0) continue;
                foreach (var c in list)
                    if (!c.isDestroyed && c.enabledState) Call(c, "OnGUI");
            }
            Event.current = null;
        }

        // ---------------- Magic methods ----------------

        internal sealed class TypeInfo
        {
            public int order;
            readonly System.Type type;
            readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();

            public TypeInfo(System.Type type)
            {
                this.type = type;
                var attribute = type.GetCustomAttribute<DefaultExecutionOrder>(true);
                order = attribute?.order ?? 0;
            }

            public MethodInfo Method(string name)
            {
                if (methods.TryGetValue(name, out var m)) return m;
                for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                {
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                    if (m != null) break;
                }
                methods[name] = m;
                return m;
            }
        }

        static readonly Dictionary<System.Type, TypeInfo> infos = new Dictionary<System.Type, TypeInfo>();

        internal static TypeInfo Info(System.Type type)
        {
            if (!infos.TryGetValue(type, out var info)) infos[type] = info = new TypeInfo(type);
            return info;
        }

        static object Call(Component c, string name)
        {
            var method = Info(c.GetType()).Method(name);
            return method == null ? null : Invoke(c, method, null);
        }

        internal static object Invoke(object target, MethodInfo method, object[] args)
        {
            try { return method.Invoke(target, args); }
            catch (TargetInvocationException e)
            {
                var inner = e.InnerException ?? e;
                if (inner.GetType().Name != "ExitGUIException") Debug.LogException(inner, target as Object);
                return null;
            }
        }

        internal static MethodInfo FindMessage(System.Type type, string name, object value)
        {
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name) continue;
                    var ps = m.GetParameters();
                    if (ps.Length == 0 || (ps.Length == 1 && (value == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(value))))
                        return m;
                }
            return null;
        }

        // ---------------- Coroutines ----------------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.owner.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(owner, routine);
            coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine routine, IEnumerator enumerator)
        {
            foreach (var co in coroutines)
                if (co.owner == owner && (co == routine || (enumerator != null && co.root == enumerator))) co.done = true;
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var co in coroutines)
                if (co.owner == owner) co.done = true;
        }

        static void Advance(Coroutine co)
        {
            while (true)
            {
                if (co.stack.Count == 0) { co.done = true; return; }
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    co.done = true;
                    Debug.LogException(e, co.owner);
                    return;
                }
                if (co.done) return;
                if (!moved) { co.stack.Pop(); continue; }
                object yielded = top.Current;
                if (yielded is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.wait = yielded;
                co.yieldFrame = Frame;
                co.yieldedAtEndOfFrame = inEndOfFrame;
                if (yielded is WaitForSeconds seconds) co.resumeAt = Time.timeAsDouble + seconds.seconds;
                return;
            }
        }

        static bool Ready(Coroutine co, bool endOfFrame)
        {
            switch (co.wait)
            {
                case WaitForEndOfFrame _: return endOfFrame && (!co.yieldedAtEndOfFrame || Frame > co.yieldFrame);
                case WaitForSeconds _: return !endOfFrame && Frame > co.yieldFrame && Time.timeAsDouble >= co.resumeAt;
                case Coroutine other: return !endOfFrame && other.done;
                case AsyncOperation operation: return !endOfFrame && operation.isDone;
                // Any other yielded value, null included, resumes in the Update coroutine pass of
                // a later frame. WaitForFixedUpdate gets no special case here, while Unity resumes
                // it after the next fixed step.
                default: return !endOfFrame && Frame > co.yieldFrame;
            }
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner.isDestroyed || !co.owner.owner.activeInHierarchy) { co.done = true; continue; }
                if (Ready(co, endOfFrame)) Advance(co);
            }
            coroutines.RemoveAll(co => co.done);
        }

        // ---------------- Async operations ----------------

        internal static void AddAsyncOperation(AsyncOperation operation)
        {
            operation.createdFrame = Frame;
            asyncOperations.Add(operation);
        }

        static void CompleteAsyncOperations()
        {
            foreach (var operation in asyncOperations.ToArray())
            {
                // An operation completes all at once at the start of the frame after it was
                // created. Unity's loading may take several frames.
                if (operation.createdFrame >= Frame || !operation.allowSceneActivation) continue;
                asyncOperations.Remove(operation);
                try { operation.Complete(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // ---------------- Destroy ----------------

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (obj.destroyQueued) return;
            if (delay > 0f) { timedDestroys.Add((obj, Time.timeAsDouble + delay)); return; }
            obj.destroyQueued = true;
            destroyQueue.Add(obj);
        }

        static void ProcessDestroys()
        {
            for (int i = timedDestroys.Count - 1; i >= 0; i--)
                if (timedDestroys[i].at <= Time.timeAsDouble)
                {
                    QueueDestroy(timedDestroys[i].obj, 0f);
                    timedDestroys.RemoveAt(i);
                }
            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (var obj in batch) DestroyNow(obj);
            }
            if (registryDirty)
            {
                registryDirty = false;
                gameObjects.RemoveAll(go => go.isDestroyed);
                components.RemoveAll(c => c.isDestroyed);
                phaseVersion++;
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.isDestroyed) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t when t.owner != null && t.owner.transform == t:
                    obj.destroyQueued = false;
                    Debug.LogError("Destroying the transform component is not permitted. Instead destroy the game object.");
                    break;
                case Component c:
                    if (c.enabledState) Disable(c, true);
                    if (c.awoken && !c.isDestroyed) Call(c, "OnDestroy");
                    KillComponent(c);
                    break;
                default:
                    obj.isDestroyed = true;
                    break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            var list = new List<Component>();
            CollectComponents(go.transform, list);
            foreach (var c in list)
                if (!c.isDestroyed && c.enabledState) Disable(c, true);
            foreach (var c in list)
                if (!c.isDestroyed && c.awoken) Call(c, "OnDestroy");
            if (go.isDestroyed) return;
            go.transform.parentTransform?.children.Remove(go.transform);
            go.transform.parentTransform = null;
            Transform.changes++;
            KillHierarchy(go.transform);
        }

        static void KillHierarchy(Transform t)
        {
            foreach (var child in t.children.ToArray()) KillHierarchy(child);
            foreach (var c in t.owner.components.ToArray()) KillComponent(c);
            t.owner.isDestroyed = true;
            registryDirty = true;
        }

        static void KillComponent(Component c)
        {
            if (c is MonoBehaviour mb) StopAllCoroutines(mb);
            c.isDestroyed = true;
            c.enabledState = false;
            if (!(c is Transform)) c.owner?.components.Remove(c);
            registryDirty = true;
            phaseVersion++;
        }
    }
}
