// Stand-in for Unity (Time, Debug, Screen, Application): written from the game's calls; the clock is the player's fixed step.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Time
    {
        public const float Step = 1f / 60f;
        public static float timeScale { get; set; } = 1f;
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }

        /// <summary>
        /// Each call moves every clock by exactly 1/60 s, so deltaTime never tracks real time, and
        /// realtimeSinceStartup is simulated as well, unlike Unity's measured clocks.
        /// </summary>
        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = Step;
            deltaTime = Step * timeScale;
            time += deltaTime;
            unscaledTime += Step;
            realtimeSinceStartup += Step;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("warning: " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Console.Error.WriteLine("error: " + message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("exception: " + exception);
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, Windowed = 3 }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static bool fullScreen { get => fullScreenMode != FullScreenMode.Windowed; set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        /// <summary>
        /// This value and the resolutions list below are fixed, not read from the display as in
        /// Unity.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080 };
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720 }, new Resolution { width = 1600, height = 900 }, new Resolution { width = 1920, height = 1080 }
        };
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
    }

    public static class Application
    {
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool runInBackground { get; set; }
        public static event Action quitting;
        public static void Quit() => Quit(0);
        /// <summary>
        /// Nothing closes here, unlike Unity: the first exit code is stored in Player.QuitCode,
        /// quitting fires once, and later calls are ignored.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (Player.QuitCode.HasValue) return;
            Player.QuitCode = exitCode;
            quitting?.Invoke();
        }
        public static bool CanStreamedLevelBeLoaded(string levelName)
        {
            var path = SceneManagement.SceneManager.Resolve(levelName);
            return path != null && Array.IndexOf(Player.BuildScenes, path) >= 0 && Player.Builders.ContainsKey(path);
        }
    }
}
