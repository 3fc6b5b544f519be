// Stands in for the Unity engine: SceneManagement (scenes built in code by SceneManager.ContentBuilder) and Resources.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        internal SceneManager.SceneData Data => SceneManager.Lookup(m_Handle);
        public int handle => m_Handle;
        public string name => Data?.name;
        /// <summary>
        /// The path is always built from the name under a fixed Assets/Scenes folder, unlike Unity,
        /// which gives the scene asset's actual path.
        /// </summary>
        public string path => Data == null ? "" : "Assets/Scenes/" + Data.name + ".unity";
        public int buildIndex => Data?.buildIndex ?? -1;
        public bool isLoaded => Data != null && Data.loaded;
        public bool IsValid() => Data != null;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            int h = m_Handle;
            return GameObject.s_All.Where(g => !g.m_Destroyed && g.transform.m_Parent == null && g.m_SceneHandle == h && h != 0).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData { public int handle; public string name; public int buildIndex; public bool loaded; }
        private static readonly List<SceneData> s_Scenes = new List<SceneData>();
        private static readonly List<string> s_BuildOrder = new List<string>();
        private static int s_NextHandle;
        private static SceneData s_Active, s_DontDestroy;

        // Set by the host game's stand-in: builds a scene's content when it is loaded.
        public static Action<string> ContentBuilder;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        internal static SceneData Lookup(int h)
        {
            if (h == 0) return null;
            foreach (var s in s_Scenes) if (s.handle == h) return s;
            return null;
        }
        internal static int ActiveHandle { get { if (s_Active == null) s_Active = NewScene("Boot"); return s_Active.handle; } }
        internal static int DontDestroyHandle
        {
            get
            {
                if (s_DontDestroy == null) { s_DontDestroy = new SceneData { handle = ++s_NextHandle, name = "DontDestroyOnLoad", buildIndex = -1, loaded = true }; s_Scenes.Add(s_DontDestroy); }
                return s_DontDestroy.handle;
            }
        }
        private static SceneData NewScene(string name)
        {
            int bi = s_BuildOrder.IndexOf(name);
            if (bi < 0) { s_BuildOrder.Add(name); bi = s_BuildOrder.Count - 1; }
            var s = new SceneData { handle = ++s_NextHandle, name = name, buildIndex = bi, loaded = true };
            s_Scenes.Add(s);
            return s;
        }
        internal static void Reset()
        {
            s_Scenes.Clear(); s_Active = null; s_DontDestroy = null; sceneLoaded = null;
        }

        public static Scene GetActiveScene() => new Scene(ActiveHandle);

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            // A null object, a scene that is not loaded, or an object that has a parent is skipped
            // without a word here, where Unity reports an error.
            if (go == null || !scene.isLoaded || go.transform.parent != null) return;
            bool was = go.IsLive;
            go.m_SceneHandle = scene.m_Handle;
            if (was != go.IsLive) go.Propagate(!was);
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// The scene is built and sceneLoaded is raised before this call returns, unlike Unity,
        /// which completes the load in the next frame. A name never seen before is added to the
        /// build order instead of failing the way a scene missing from the build settings does in
        /// Unity.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (var old in s_Scenes.Where(s => s.loaded && s != s_DontDestroy).ToList())
                {
                    foreach (var go in new Scene(old.handle).GetRootGameObjects()) Object.DestroyImmediate(go);
                    old.loaded = false;
                    s_Scenes.Remove(old);
                }
            }
            var scene = NewScene(sceneName);
            var prev = s_Active; s_Active = scene;
            try { ContentBuilder?.Invoke(sceneName); } catch (Exception e) { Debug.LogException(e); }
            s_Active = mode == LoadSceneMode.Single ? scene : prev;
            var handlers = sceneLoaded;
            if (handlers != null)
                foreach (Action<Scene, LoadSceneMode> h in handlers.GetInvocationList())
                    try { h(new Scene(scene.handle), mode); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly List<KeyValuePair<string, Object>> s_Registered = new List<KeyValuePair<string, Object>>();

        // The stand-in's own entry: what Load/LoadAll answer. A GameObject registered here becomes an asset (a prefab).
        public static void Register(string path, Object obj)
        {
            path = Norm(path);
            s_Registered.RemoveAll(kv => kv.Key == path && kv.Value.GetType() == obj.GetType());
            s_Registered.Add(new KeyValuePair<string, Object>(path, obj));
            if (obj is GameObject go && go.transform.parent == null && go.m_SceneHandle != 0)
            {
                bool was = go.IsLive;
                go.m_SceneHandle = 0;
                if (was) go.Propagate(false);
            }
        }
        private static string Norm(string p) => (p ?? "").Replace('\\', '/').Trim('/');

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type type)
        {
            path = Norm(path);
            foreach (var kv in s_Registered)
                if (kv.Key == path && type.IsInstanceOfType(kv.Value) && kv.Value) return kv.Value;
            return null;
        }
        public static T[] LoadAll<T>(string path) where T : Object
        {
            path = Norm(path);
            return s_Registered.Where(kv => (path.Length == 0 || kv.Key == path || kv.Key.StartsWith(path + "/")) && kv.Value is T && kv.Value)
                .Select(kv => (T)kv.Value).ToArray();
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllObjects(typeof(T)).Cast<T>().ToArray();
    }
}
