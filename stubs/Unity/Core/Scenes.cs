// Stand-in for Unity (UnityEngine.SceneManagement, AsyncOperation): scenes are built by the player's scene builders.
using System;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Only Single exists here, while Unity also offers Additive loading.
    /// </summary>
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        internal int handle;
        internal string scenePath;
        public string path => scenePath ?? "";
        public bool IsValid() => handle != 0;
        public override bool Equals(object o) => o is Scene s && handle == s.handle;
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public static class SceneManager
    {
        static int nextHandle = 1;
        internal static Scene active, loadingScene;
        internal static readonly Scene dontDestroyScene = new Scene { handle = -1, scenePath = "DontDestroyOnLoad" };
        public static event Action<Scene, Scene> activeSceneChanged;
        public static int sceneCount => active.IsValid() ? 1 : 0;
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
            var op = new AsyncOperation(() => Load(path));
            Player.operations.Add(op);
            return op;
        }

        internal static void Load(string path)
        {
            var previous = active;
            foreach (var g in World.objects.Where(g => g.scene.handle > 0 && g.transform.parent == null && (g.hideFlags & HideFlags.DontSave) != HideFlags.DontSave).ToList()) World.DestroyNow(g);
            var scene = new Scene { handle = nextHandle++, scenePath = path };
            loadingScene = scene;
            World.BeginDefer();
            try { Player.Builders[path](); }
            finally
            {
                loadingScene = default;
                active = scene;
                World.EndDefer();
            }
            activeSceneChanged?.Invoke(previous, active);
        }
    }
}

namespace UnityEngine
{
    public class AsyncOperation
    {
        readonly Action activate;
        int frames;
        public bool allowSceneActivation { get; set; } = true;
        public bool isDone { get; private set; }
        /// <summary>
        /// Progress counts ticks rather than real loading work as in Unity: it gains 0.3 per tick
        /// up to 0.9, so with activation allowed the scene activates on the fourth Tick.
        /// </summary>
        public float progress => isDone ? 1f : Mathf.Min(0.9f, frames * 0.3f);
        public event Action<AsyncOperation> completed;
        internal AsyncOperation(Action activate) => this.activate = activate;

        internal bool Tick()
        {
            if (isDone) return true;
            if (progress < 0.9f) { frames++; return false; }
            if (!allowSceneActivation) return false;
            activate();
            isDone = true;
            // A handler added after completion is never called here, whereas Unity calls it at
            // once.
            completed?.Invoke(this);
            return true;
        }
    }
}
