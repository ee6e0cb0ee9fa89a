// Stand-in for the game engine: scenes (registered and built in code by the host), SceneManager and LoadSceneMode.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    /// <summary>A handle on a loaded (or once loaded) scene.</summary>
    public struct Scene : IEquatable<Scene>
    {
        readonly int sceneHandle;
        internal Scene(int handle) { sceneHandle = handle; }

        SceneManager.Record Info => SceneManager.Find(sceneHandle);
        public int handle => sceneHandle;
        public string name => Info?.name;
        public string path => Info?.path;
        public int buildIndex => Info?.buildIndex ?? -1;
        public bool isLoaded => Info != null && Info.loaded;
        public bool IsValid() => Info != null;
        public int rootCount => GetRootGameObjects().Length;

        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            foreach (var go in EngineHost.LiveGameObjects())
                if (go.sceneHandle == sceneHandle && go.transform.parentTransform == null) roots.Add(go);
            return roots.ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.sceneHandle == b.sceneHandle;
        public static bool operator !=(Scene a, Scene b) => a.sceneHandle != b.sceneHandle;
        public bool Equals(Scene other) => sceneHandle == other.sceneHandle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => sceneHandle;
    }

    /// <summary>Loads the scenes the host registered (EngineHost.RegisterScene); a load completes on a later frame.</summary>
    public static class SceneManager
    {
        internal sealed class Record
        {
            public int handle, buildIndex;
            public string name, path;
            public bool loaded;
        }

        const int PreloadHandle = 1, DontDestroyHandle = 2;
        static readonly List<(string name, Action build)> registered = new List<(string, Action)>();
        static readonly Dictionary<int, Record> records = new Dictionary<int, Record>();
        static int nextHandle = 3, activeHandle = PreloadHandle, buildingHandle;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static int sceneCount
        {
            get
            {
                int count = 0;
                foreach (var r in records.Values) if (r.loaded && r.handle != DontDestroyHandle) count++;
                return count;
            }
        }

        internal static int CreationSceneHandle => buildingHandle != 0 ? buildingHandle : activeHandle;

        internal static Record Find(int handle) => records.TryGetValue(handle, out var r) ? r : null;

        internal static void Register(string name, Action build) => registered.Add((name, build));

        public static Scene GetActiveScene() => new Scene(activeHandle);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadSceneAsync(sceneName, mode);
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => LoadSceneAsync(sceneBuildIndex, mode);

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => LoadSceneAsync(IndexOf(sceneName), mode);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= registered.Count)
            {
                Debug.LogError("Scene with build index " + sceneBuildIndex + " couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            return new AsyncOperation(() => LoadNow(sceneBuildIndex, mode));
        }

        static int IndexOf(string sceneName)
        {
            for (int i = 0; i < registered.Count; i++)
                if (registered[i].name == sceneName || "Assets/Scenes/" + registered[i].name + ".unity" == sceneName) return i;
            Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
            return -1;
        }

        /// <summary>Loads a scene now: in single mode destroys every object not kept (DontDestroyOnLoad, HideFlags.DontSave), builds the scene,
        /// wakes its objects (Awake, OnEnable) and raises sceneLoaded.</summary>
        internal static void LoadNow(int buildIndex, LoadSceneMode mode)
        {
            if (buildIndex < 0 || buildIndex >= registered.Count) throw new InvalidOperationException("No scene with build index " + buildIndex + " is registered.");
            var (name, build) = registered[buildIndex];
            var record = new Record { handle = nextHandle++, buildIndex = buildIndex, name = name, path = "Assets/Scenes/" + name + ".unity", loaded = true };
            if (mode == LoadSceneMode.Single)
            {
                foreach (var go in new List<GameObject>(EngineHost.LiveGameObjects()))
                {
                    if (go.isDestroyed || go.transform.parentTransform != null) continue;
                    if (go.sceneHandle == PreloadHandle) { EngineHost.SetSceneRecursive(go.transform, record.handle); continue; }
                    if (go.sceneHandle == DontDestroyHandle || (go.hideFlags & HideFlags.DontSave) == HideFlags.DontSave) continue;
                    EngineHost.DestroyNow(go);
                }
                // Records of unloaded scenes are kept, so their Scene values still answer
                // IsValid() with true and isLoaded with false, unlike Unity, where an unloaded
                // scene is no longer valid.
                foreach (var r in records.Values) if (r.handle != DontDestroyHandle) r.loaded = false;
                activeHandle = record.handle;
            }
            records[record.handle] = record;
            int previous = buildingHandle;
            buildingHandle = record.handle;
            EngineHost.Suspend();
            try { build?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            finally
            {
                buildingHandle = previous;
                EngineHost.Resume();
            }
            var handlers = sceneLoaded;
            if (handlers == null) return;
            foreach (Action<Scene, LoadSceneMode> handler in handlers.GetInvocationList())
            {
                try { handler(new Scene(record.handle), mode); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parentTransform != null || !scene.IsValid()) return;
            EngineHost.SetSceneRecursive(go.transform, scene.handle);
        }

        internal static void MarkDontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            if (!records.ContainsKey(DontDestroyHandle))
                records[DontDestroyHandle] = new Record { handle = DontDestroyHandle, buildIndex = -1, name = "DontDestroyOnLoad", path = "", loaded = true };
            // A child object takes its whole root into the kept scene here, unlike Unity, which
            // only warns that DontDestroyOnLoad works for root objects.
            EngineHost.SetSceneRecursive(go.transform.root, DontDestroyHandle);
        }

        internal static void ResetState()
        {
            registered.Clear();
            records.Clear();
            nextHandle = 3;
            activeHandle = PreloadHandle;
            buildingHandle = 0;
            sceneLoaded = null;
        }
    }
}
