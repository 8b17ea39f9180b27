using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Solnorel.Launcher
{
    // Shared path constants keep the menu switchable to an independent folder
    // without touching the prototype scenes.
    public static class MenuScenes
    {
        public const string Root = "Assets/Solnorel/MainMenu";
        public const string Menu = Root + "/Scenes/MainMenu.unity";
        public const string PerspectiveFirst = "Assets/Solnorel/PerspectiveLevels/Scenes/Night01_Perspective.unity";

        // One shared, progress-aware load prevents executable fallbacks,
        // repeated clicks and a prematurely replaced loading screen.
        public static SceneLoad Pending { get; private set; }
        /// <summary>
        /// A non-null Pending blocks every further Preload until that operation completes.
        /// </summary>
        public static bool Loading => Pending != null;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() { Pending = null; }

        public sealed class SceneLoad
        {
            readonly AsyncOperation operation;
            public string Path { get; }
            // Unity reports 0.9 until activation, so expose normalized progress.
            public float Progress => Mathf.Clamp01(operation.progress / .9F);
            /// <summary>
            /// Loading stalls at 0.9 while activation is held, so this marks load complete but not
            /// yet shown.
            /// </summary>
            public bool Ready => operation.progress >= .9F;
            public bool ActivationAllowed => operation.allowSceneActivation;
            internal SceneLoad(string path, AsyncOperation operation)
            {
                Path = path; this.operation = operation;
                // Resources and lighting finish first; the loading screen makes
                // the intentional delay explicit instead of an apparent crash.
                operation.allowSceneActivation = false;
            }
            public void Activate()
            {
                // Repeated calls are ignored, so the time scale is reset only once.
                if (operation.isDone || operation.allowSceneActivation) return;
                // The game may be paused at 0; the new scene must start at normal speed.
                Time.timeScale = 1;
                operation.allowSceneActivation = true;
            }
        }

        public static SceneLoad Preload(string scenePath)
        {
            // A second request while one is pending returns null, not queueing.
            if (Loading) return null;
            try
            {
                if (!Application.CanStreamedLevelBeLoaded(scenePath))
                    throw new InvalidOperationException("Scene not in build: " + scenePath);
                var operation = SceneManager.LoadSceneAsync(scenePath, LoadSceneMode.Single);
                if (operation == null) throw new InvalidOperationException("Scene load returned no operation: " + scenePath);
                var load = new SceneLoad(scenePath, operation);
                Pending = load;
                // Clears Pending only if it still refers to this load.
                operation.completed += _ => { if (ReferenceEquals(Pending, load)) Pending = null; };
                return load;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                return null;
            }
        }

        public static bool Load(string scenePath)
        {
            var load = Preload(scenePath);
            if (load == null) return false;
            load.Activate(); // current callers do not need a separate prompt
            return true;
        }

        public static readonly string[] BuildScenes =
        {
            Menu,
            "Assets/Solnorel/Tutorial/Scenes/Tutorial01.unity",
            "Assets/Solnorel/Tutorial/Scenes/Tutorial02.unity",
            PerspectiveFirst,
            "Assets/Solnorel/PerspectiveLevels/Scenes/Night02_Perspective.unity",
            "Assets/Solnorel/PerspectiveLevels/Scenes/Night03_Perspective.unity",
            "Assets/Solnorel/PerspectiveLevels/Scenes/Night04_Perspective.unity",
            "Assets/Solnorel/PerspectiveLevels/Scenes/Night05_Perspective.unity",
            "Assets/Solnorel/PerspectiveLevels/Scenes/Night06_Perspective.unity",
            "Assets/Solnorel/PerspectiveLevels/Scenes/Night07_Perspective.unity",
            "Assets/Solnorel/PerspectiveLevels/Scenes/Night08_Perspective.unity"
        };
    }

    // Opens the menu as a new scene from the button or the Escape key.
    [DefaultExecutionOrder(200)]
    public sealed class ReturnToMainMenu : MonoBehaviour
    {
        public Button menuButton;
        // Set where this scene starts the playable flow itself.
        public bool startFromFirstNight;

        private void Start()
        {
            if (!startFromFirstNight) return;
            var controller = FindFirstObjectByType<GameController>();
            if (controller) controller.Play(0);
        }

        void Update()
        {
            if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) Return();
        }

        public void Return()
        {
            // The button is disabled only when a load actually started, so a rejected request
            // leaves it usable.
            if (MenuScenes.Load(MenuScenes.Menu) && menuButton) menuButton.interactable = false;
        }
    }
}
