// Stand-in for Unity's player: runs the build's scenes, frame by frame on a fixed clock, fed by input commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UnityEngine.StandIn
{
    public static class Player
    {
        /// Game-seconds the player keeps running after the end of its input, waiting for the game to quit.
        public const float LingerSeconds = 600f;
        public static string[] BuildScenes { get; private set; } = Array.Empty<string>();
        public static IReadOnlyDictionary<string, Action> Builders { get; private set; } = new Dictionary<string, Action>();
        internal static readonly List<AsyncOperation> operations = new List<AsyncOperation>();
        internal static int? QuitCode;

        /// Objects created inside this scope are assets (prefabs): in no scene, not awake, not found.
        public static IDisposable Assets() { World.assetDepth++; return new Scope(() => World.assetDepth--); }
        sealed class Scope : IDisposable { readonly Action end; public Scope(Action end) => this.end = end; public void Dispose() => end(); }

        public static int Run(string[] buildScenes, IDictionary<string, Action> builders, string[] args, TextReader input)
        {
            BuildScenes = buildScenes;
            Builders = new Dictionary<string, Action>(builders);
            var first = args.FirstOrDefault(a => !a.StartsWith("-") && SceneManager.Resolve(a) != null) is string s ? SceneManager.Resolve(s) : buildScenes.FirstOrDefault();
            var game = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetReferencedAssemblies().Any(r => r.Name == "UnityEngine")).ToList();
            // Only SubsystemRegistration, BeforeSceneLoad and AfterSceneLoad hooks run here; Unity
            // also runs AfterAssembliesLoaded and BeforeSplashScreen hooks, which this stub's enum
            // lacks.
            RunHooks(game, RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.BeforeSceneLoad);
            if (first == null || !Builders.ContainsKey(first))
            {
                Console.Error.WriteLine($"The player has no builder for the scene '{first}': nothing to open.");
                return 1;
            }
            SceneManager.Load(first);
            RunHooks(game, RuntimeInitializeLoadType.AfterSceneLoad);
            string line;
            while (!QuitCode.HasValue && (line = input.ReadLine()) != null)
                Command(line.Trim());
            for (int i = 0; i < LingerSeconds / Time.Step && !QuitCode.HasValue; i++) Frame();
            return QuitCode ?? 0;
        }

        static void RunHooks(List<Assembly> game, params RuntimeInitializeLoadType[] types)
        {
            foreach (var type in types)
                foreach (var m in game.SelectMany(a => a.GetTypes()).SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
                    if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == type)
                        try { m.Invoke(null, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        /// <summary>
        /// Each frame advances the clock by the fixed Time.Step, unlike a Unity player, whose
        /// deltaTime follows real elapsed time.
        /// </summary>
        public static void Frame()
        {
            Time.Advance();
            InputDevice.BeginFrame();
            UiWorld.BeginFrame();
            foreach (var op in operations.ToList()) if (op.Tick()) operations.Remove(op);
            World.Frame();
            UiWorld.Layout();
            World.EndOfFrame();
        }

        static void Frames(int n) { for (int i = 0; i < n && !QuitCode.HasValue; i++) Frame(); }

        static void Command(string line)
        {
            if (line.Length == 0 || line.StartsWith("#")) return;
            var parts = line.Split(' ', 2);
            var arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "wait":
                    Frames((int)Math.Round(float.Parse(arg, CultureInfo.InvariantCulture) / Time.Step));
                    break;
                case "key":
                    var key = Keyboard.Parse(arg);
                    if (key == null) { Console.Error.WriteLine("unknown key: " + arg); break; }
                    Keyboard.Queue(key.Value, true);
                    Keyboard.Queue(key.Value, false);
                    Frames(2);
                    break;
                case "move":
                case "click":
                    var at = Point(arg);
                    if (at == null) { Console.Error.WriteLine("nothing named: " + arg); break; }
                    Mouse.current.WarpCursorPosition(at.Value);
                    if (parts[0] == "click") { Mouse.current.QueueClick(); Frames(2); }
                    else Frames(1);
                    break;
                case "screen":
                    Console.Out.WriteLine("scene: " + SceneManager.GetActiveScene().path);
                    foreach (var l in UiWorld.Lines()) Console.Out.WriteLine(l);
                    break;
                case "quit":
                    QuitCode = QuitCode ?? 0;
                    break;
                default:
                    Console.Error.WriteLine("unknown command: " + line);
                    break;
            }
        }

        static Vector2? Point(string arg)
        {
            var xy = arg.Split(' ');
            if (xy.Length == 2 && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) return new Vector2(x, y);
            var ui = UiWorld.Locate(arg);
            if (ui != null) return ui;
            var go = World.Find(typeof(GameObject), false).Cast<GameObject>().FirstOrDefault(g => g.name == arg);
            var cam = Camera.main;
            if (go == null || cam == null) return null;
            return (Vector2)cam.WorldToScreenPoint(go.transform.position);
        }
    }
}
