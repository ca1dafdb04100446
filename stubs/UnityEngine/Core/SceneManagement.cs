// Stands in for Unity's SceneManagement (Scene, SceneManager, LoadSceneMode).
// Scene files are not written, so a scene loads empty: loading one (Single) destroys every root object
// not kept with DontDestroyOnLoad and raises sceneLoaded. A load is applied at the start of the next
// frame, as in Unity; an async load waits there until allowSceneActivation is true.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    /// <summary>
    /// Unity's Scene also has IsValid, path, rootCount and isDirty; this stub lacks them.
    /// </summary>
    public struct Scene
    {
        private readonly int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        internal int handle => m_Handle;

        public string name => SceneManager.Find(m_Handle)?.name;

        // -1 for a scene that is not loaded or loading.
        public int buildIndex => SceneManager.Find(m_Handle)?.buildIndex ?? -1;

        public bool isLoaded => SceneManager.Find(m_Handle)?.loaded ?? false;

        // Inactive roots included, in sibling order.
        public GameObject[] GetRootGameObjects()
        {
            // Here a scene that is not loaded gives no exception; Unity throws an
            // ArgumentException for it.
            List<GameObject> result = new List<GameObject>();
            foreach (Transform root in EngineState.Roots())
            {
                if (!root.destroyed && root.gameObject.sceneHandle == m_Handle) result.Add(root.gameObject);
            }
            return result.ToArray();
        }

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;

        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;

        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;

        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneRecord
        {
            public int handle;
            public string name;
            public int buildIndex;
            public bool loaded;
        }

        private sealed class PendingLoad
        {
            public SceneRecord scene;
            public LoadSceneMode mode;
            public AsyncOperation operation;
        }

        private sealed class PendingUnload
        {
            public SceneRecord scene;
            public AsyncOperation operation;
        }

        internal const int DontDestroyOnLoadHandle = -1;

        private static readonly SceneRecord dontDestroyOnLoad = new SceneRecord { handle = DontDestroyOnLoadHandle, name = "DontDestroyOnLoad", buildIndex = -1, loaded = true };
        // Loaded and loading scenes, in load order.
        private static readonly List<SceneRecord> scenes = new List<SceneRecord>();
        private static readonly List<PendingLoad> pendingLoads = new List<PendingLoad>();
        private static readonly List<PendingUnload> pendingUnloads = new List<PendingUnload>();
        private static SceneRecord active;
        private static int lastHandle;

        /// <summary>
        /// Only this event is raised here; Unity's SceneManager also has sceneUnloaded and
        /// activeSceneChanged, as well as SetActiveScene and GetSceneAt, none of which this stub
        /// has.
        /// </summary>
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static int sceneCount => scenes.Count;

        internal static SceneRecord Find(int handle)
        {
            if (handle == DontDestroyOnLoadHandle) return dontDestroyOnLoad;
            foreach (SceneRecord s in scenes)
            {
                if (s.handle == handle) return s;
            }
            return null;
        }

        // The scene running before any load: the first name of FrameLoop.SceneNames, or an untitled one.
        private static SceneRecord EnsureActive()
        {
            if (active == null)
            {
                List<string> names = FrameLoop.SceneNames;
                active = new SceneRecord
                {
                    handle = ++lastHandle,
                    name = names.Count > 0 ? ShortName(names[0]) : "",
                    buildIndex = names.Count > 0 ? 0 : -1,
                    loaded = true,
                };
                scenes.Add(active);
            }
            return active;
        }

        internal static int HandleForNewObject() => EnsureActive().handle;

        public static Scene GetActiveScene() => new Scene(EnsureActive().handle);

        // Matches a scene's name or a path ending in it ("Scenes/TrainingScene").
        public static Scene GetSceneByName(string name)
        {
            string shortName = ShortName(name);
            foreach (SceneRecord s in scenes)
            {
                if (s.name == shortName) return new Scene(s.handle);
            }
            return new Scene(0);
        }

        private static string ShortName(string nameOrPath)
        {
            string n = nameOrPath ?? "";
            int slash = n.LastIndexOf('/');
            if (slash >= 0) n = n.Substring(slash + 1);
            if (n.EndsWith(".unity")) n = n.Substring(0, n.Length - ".unity".Length);
            return n;
        }

        // A name not in FrameLoop.SceneNames is added to it: every scene counts as in the build.
        private static int BuildIndexOf(string shortName)
        {
            List<string> names = FrameLoop.SceneNames;
            for (int i = 0; i < names.Count; i++)
            {
                if (ShortName(names[i]) == shortName) return i;
            }
            names.Add(shortName);
            return names.Count - 1;
        }

        public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            QueueLoad(ShortName(sceneName), mode);
        }

        public static void LoadScene(int sceneBuildIndex) { LoadScene(sceneBuildIndex, LoadSceneMode.Single); }

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            List<string> names = FrameLoop.SceneNames;
            if (sceneBuildIndex < 0 || sceneBuildIndex >= names.Count)
            {
                Debug.LogError("Scene with build index " + sceneBuildIndex + " couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            QueueLoad(ShortName(names[sceneBuildIndex]), mode);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => QueueLoad(ShortName(sceneName), mode);

        private static AsyncOperation QueueLoad(string shortName, LoadSceneMode mode)
        {
            EnsureActive();
            // A name that is not in the build settings still loads here, because BuildIndexOf adds
            // it; Unity logs an error and loads nothing.
            SceneRecord scene = new SceneRecord { handle = ++lastHandle, name = shortName, buildIndex = BuildIndexOf(shortName), loaded = false };
            scenes.Add(scene);
            AsyncOperation operation = new AsyncOperation();
            pendingLoads.Add(new PendingLoad { scene = scene, mode = mode, operation = operation });
            return operation;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            string shortName = ShortName(sceneName);
            // Nothing here stops the last loaded scene from being unloaded; Unity refuses to
            // unload it and logs an error.
            foreach (SceneRecord s in scenes)
            {
                if (s.name == shortName && s.loaded)
                {
                    AsyncOperation operation = new AsyncOperation();
                    pendingUnloads.Add(new PendingUnload { scene = s, operation = operation });
                    return operation;
                }
            }
            return null;
        }

        // Called by FrameLoop at the start of a frame: applies the loads and unloads asked for before.
        internal static void ApplyPending()
        {
            foreach (PendingUnload unload in pendingUnloads.ToArray())
            {
                pendingUnloads.Remove(unload);
                Unload(unload.scene);
                unload.operation.currentProgress = 1f;
                unload.operation.done = true;
                unload.operation.InvokeCompletionEvent();
            }
            // Loads go in order; one held back by allowSceneActivation holds back those after it.
            while (pendingLoads.Count > 0)
            {
                PendingLoad load = pendingLoads[0];
                if (!load.operation.allowSceneActivation)
                {
                    load.operation.currentProgress = 0.9f;
                    break;
                }
                pendingLoads.RemoveAt(0);
                Activate(load);
            }
        }

        private static void Activate(PendingLoad load)
        {
            if (load.mode == LoadSceneMode.Single)
            {
                foreach (SceneRecord s in scenes.ToArray())
                {
                    if (s != load.scene && s.loaded) Unload(s);
                }
                active = load.scene;
            }
            load.scene.loaded = true;
            load.operation.currentProgress = 1f;
            load.operation.done = true;
            sceneLoaded?.Invoke(new Scene(load.scene.handle), load.mode);
            load.operation.InvokeCompletionEvent();
        }

        // Destroys the scene's root objects, then forgets the scene.
        private static void Unload(SceneRecord scene)
        {
            foreach (Transform root in EngineState.Roots())
            {
                if (root.gameObject.sceneHandle == scene.handle) EngineState.DestroyNow(root.gameObject);
            }
            scenes.Remove(scene);
            if (active == scene)
            {
                active = null;
                foreach (SceneRecord s in scenes)
                {
                    if (s.loaded)
                    {
                        active = s;
                        break;
                    }
                }
            }
        }

        internal static void Reset()
        {
            scenes.Clear();
            pendingLoads.Clear();
            pendingUnloads.Clear();
            active = null;
            sceneLoaded = null;
        }
    }
}
