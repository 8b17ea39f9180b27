// Stand-in for Unity (UnityEngine.SceneManagement, AsyncOperation): scenes are built by the player's scene builders.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal int handle;
        internal string scenePath;
        public string path => scenePath ?? "";
        public string name => System.IO.Path.GetFileNameWithoutExtension(path);
        public bool IsValid() => handle != 0;
        public bool isLoaded => handle != 0 && SceneManager.loaded.Contains(this);
        public int buildIndex => Array.IndexOf(Player.BuildScenes, path);
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public static class SceneManager
    {
        static int nextHandle = 1;
        internal static readonly List<Scene> loaded = new List<Scene>();
        internal static Scene active, loadingScene;
        internal static readonly Scene dontDestroyScene = new Scene { handle = -1, scenePath = "DontDestroyOnLoad" };
        public static event Action<Scene, Scene> activeSceneChanged;
        public static int sceneCount => loaded.Count;
        public static Scene GetActiveScene() => active;

        internal static string Resolve(string nameOrPath) =>
            Player.BuildScenes.Concat(Player.Builders.Keys).FirstOrDefault(p => p == nameOrPath || System.IO.Path.GetFileNameWithoutExtension(p) == nameOrPath);

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var path = Resolve(sceneName);
            if (path == null || !Player.Builders.ContainsKey(path))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var op = new AsyncOperation(() => Load(path, mode));
            Player.operations.Add(op);
            return op;
        }

        internal static void Load(string path, LoadSceneMode mode)
        {
            var previous = active;
            if (mode == LoadSceneMode.Single)
            {
                foreach (var g in World.objects.Where(g => g.scene.handle > 0 && g.transform.parent == null && (g.hideFlags & HideFlags.DontSave) != HideFlags.DontSave).ToList()) World.DestroyNow(g);
                loaded.Clear();
            }
            var scene = new Scene { handle = nextHandle++, scenePath = path };
            loaded.Add(scene);
            loadingScene = scene;
            World.BeginDefer();
            try { Player.Builders[path](); }
            finally
            {
                loadingScene = default;
                if (mode == LoadSceneMode.Single || !active.IsValid()) active = scene;
                World.EndDefer();
            }
            if (active != previous) activeSceneChanged?.Invoke(previous, active);
        }
    }
}

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        readonly Action activate;
        int frames;
        public bool allowSceneActivation { get; set; } = true;
        public bool isDone { get; private set; }
        public float progress => isDone ? 1f : Mathf.Min(0.9f, frames * 0.3f);
        public int priority { get; set; }
        public event Action<AsyncOperation> completed;
        internal AsyncOperation(Action activate) => this.activate = activate;

        internal bool Tick()
        {
            if (isDone) return true;
            if (progress < 0.9f) { frames++; return false; }
            if (!allowSceneActivation) return false;
            activate();
            isDone = true;
            completed?.Invoke(this);
            return true;
        }
    }
}
