/*
 * Runs a scripted walk through the main menu when the player is started with a flag followed by an
 * output folder. A component created after the first scene load drives a coroutine that checks
 * captions, navigation, button colours under synthetic pointer events, layout and raycasts. It
 * then opens level selection, settings and a new game, reloads the menu and presses Quit. Each
 * passed check is recorded by Require, which throws on the first failure; Start catches that,
 * writes failure.txt and quits with exit code 1. passed.txt is written only from the
 * Application.quitting handler, after before-quit.txt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Solnorel.Features;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Solnorel.Launcher
{
    // Deterministic main-menu verification. Run the player with:
    // -menu-check <output folder>
    public sealed class MenuNavigationCheck : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            var arguments = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(arguments, "-menu-check");
            // Does nothing without the flag, when the flag is the last argument and has no folder
            // after it, or when a checker already exists, so at most one run starts.
            if (index < 0 || index + 1 >= arguments.Length || FindFirstObjectByType<MenuNavigationCheck>()) return;
            var gameObject = new GameObject("Menu navigation verification");
            DontDestroyOnLoad(gameObject);
            // The folder is assigned right after AddComponent, so it is set before Start runs.
            gameObject.AddComponent<MenuNavigationCheck>().output = arguments[index + 1];
        }

        string output;
        /// <summary>
        /// Notes of passed checks in order; they are written to before-quit.txt and later to
        /// passed.txt.
        /// </summary>
        readonly List<string> checks = new List<string>();
        /// <summary>
        /// failed keeps OnQuit from writing a pass file when the quit comes from the failure path.
        /// </summary>
        bool quitObserved, failed;

        IEnumerator Start()
        {
            Application.runInBackground = true;
            Directory.CreateDirectory(output);
            // Verify is stepped by hand because C# forbids yield return inside a try with a catch,
            // so only MoveNext sits in the try block.
            var sequence = Verify();
            while (true)
            {
                bool more;
                try { more = sequence.MoveNext(); }
                catch (Exception exception)
                {
                    failed = true;
                    File.WriteAllText(Path.Combine(output, "failure.txt"), exception.ToString());
                    Debug.LogException(exception);
                    // Exit code 1 lets an outside runner tell failure from success.
                    Application.Quit(1);
                    yield break;
                }
                if (!more) yield break;
                yield return sequence.Current;
            }
        }

        /// <summary>
        /// On failure the note becomes the exception message, so it reads as the unmet expectation;
        /// on success it is recorded and logged.
        /// </summary>
        void Require(bool condition, string note)
        {
            if (!condition) throw new Exception(note);
            checks.Add(note);
            Debug.Log("[MenuCheck] " + note);
        }

        IEnumerator Verify()
        {
            if (Mouse.current != null) Mouse.current.WarpCursorPosition(new Vector2(1, 1)); // avoid accidental hover highlight
            yield return null; yield return null;
            Require(SceneManager.GetActiveScene().path == MenuScenes.Menu, "Main menu is the startup scene");
            var menu = FindFirstObjectByType<MainMenuView>();
            while (menu.IsTransitioning) yield return null;
            var buttons = new[] { menu.newGameButton, menu.levelMapButton, menu.settingsButton, menu.quitButton };
            // Besides the four fields being assigned, the menu must hold exactly four Buttons,
            // inactive children included.
            Require(buttons.All(b => b) && menu.GetComponentsInChildren<Button>(true).Length == 4, "Four menu buttons exist");
            Require(menu.newGameButton.interactable && menu.quitButton.interactable && menu.settingsButton.interactable && menu.levelMapButton.interactable,
                "All four main menu actions are enabled");
            string[] expectedCaptions = { "Новая игра", "Выбрать уровень", "Настройки", "Выход" };
            for (int c = 0; c < buttons.Length; c++)
            {
                var text = buttons[c].GetComponentInChildren<Text>();
                Require(text.text == expectedCaptions[c], "Caption: " + expectedCaptions[c]);
            }
            // Down navigation must form a loop: New Game, level map, Settings, Quit, then back to
            // New Game.
            Require(menu.newGameButton.navigation.selectOnDown == menu.levelMapButton &&
                    menu.levelMapButton.navigation.selectOnDown == menu.settingsButton &&
                    menu.settingsButton.navigation.selectOnDown == menu.quitButton &&
                    menu.quitButton.navigation.selectOnDown == menu.newGameButton,
                "Keyboard navigation includes Level Selection and Settings");
            Require(EventSystem.current.currentSelectedGameObject == menu.newGameButton.gameObject, "Initial keyboard focus selects New Game");
            yield return new WaitForSecondsRealtime(.2F);
            // The 0.2 s realtime waits let colour transitions settle, independent of timeScale.
            Require(IsColor(menu.newGameButton, menu.newGameButton.colors.normalColor),
                "New Game starts without a stuck highlight");
            var inputModule = EventSystem.current.currentInputModule;
            // With the input module off, real mouse and keyboard input cannot change hover or
            // selection while synthetic events are sent; it is turned back on further down.
            inputModule.enabled = false;
            var pointer = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
            ExecuteEvents.Execute(menu.newGameButton.gameObject, pointer, ExecuteEvents.pointerEnterHandler);
            yield return new WaitForSecondsRealtime(.2F);
            Require(IsColor(menu.newGameButton, menu.newGameButton.colors.highlightedColor),
                "New Game highlights on pointer enter despite its initial focus");
            ExecuteEvents.Execute(menu.newGameButton.gameObject, pointer, ExecuteEvents.pointerDownHandler);
            yield return new WaitForSecondsRealtime(.2F);
            Require(IsColor(menu.newGameButton, menu.newGameButton.colors.pressedColor), "Pointer press uses pressed color");
            ExecuteEvents.Execute(menu.newGameButton.gameObject, pointer, ExecuteEvents.pointerUpHandler);
            ExecuteEvents.Execute(menu.newGameButton.gameObject, pointer, ExecuteEvents.pointerExitHandler);
            yield return new WaitForSecondsRealtime(.2F);
            Require(IsColor(menu.newGameButton, menu.newGameButton.colors.normalColor),
                "Pointer exit clears highlight even after selection by a press");
            // Returning to keyboard input keeps the selected button visibly highlighted.
            EventSystem.current.SetSelectedGameObject(menu.newGameButton.gameObject);
            // Two Down moves go New Game to level map to Settings, so Settings should end up
            // selected and show its selected colour.
            var moveDown = new AxisEventData(EventSystem.current) { moveDir = MoveDirection.Down, moveVector = Vector2.down };
            ExecuteEvents.Execute(menu.newGameButton.gameObject, moveDown, ExecuteEvents.moveHandler);
            ExecuteEvents.Execute(menu.levelMapButton.gameObject, moveDown, ExecuteEvents.moveHandler);
            yield return new WaitForSecondsRealtime(.2F);
            Require(EventSystem.current.currentSelectedGameObject == menu.settingsButton.gameObject &&
                    IsColor(menu.settingsButton, menu.settingsButton.colors.selectedColor),
                "Keyboard navigation retains visible focus");
            // Quit is not selected, so after enter and exit it must fall back to its normal
            // colour.
            ExecuteEvents.Execute(menu.quitButton.gameObject, pointer, ExecuteEvents.pointerEnterHandler);
            ExecuteEvents.Execute(menu.quitButton.gameObject, pointer, ExecuteEvents.pointerExitHandler);
            yield return new WaitForSecondsRealtime(.2F);
            Require(IsColor(menu.quitButton, menu.quitButton.colors.normalColor),
                "Returning to pointer input clears keyboard highlight on pointer exit");
            EventSystem.current.SetSelectedGameObject(menu.newGameButton.gameObject);
            inputModule.enabled = true;
            yield return new WaitForSecondsRealtime(.2F);
            // Forces layout so the corners and text sizes below reflect the current frame.
            Canvas.ForceUpdateCanvases();
            foreach (var button in buttons)
            {
                var rectTransform = (RectTransform)button.transform;
                var corners = new Vector3[4];
                rectTransform.GetWorldCorners(corners);
                // World corners are compared directly with Screen.width and Screen.height, so they
                // are treated as pixel coordinates.
                Require(corners.All(c => c.x >= 0 && c.x <= Screen.width && c.y >= 0 && c.y <= Screen.height), "Button remains inside viewport: " + button.name);
                var text = button.GetComponentInChildren<Text>();
                // Allows one unit of slack between the caption's preferred size and its rect.
                Require(text.preferredWidth <= text.rectTransform.rect.width + 1F && text.preferredHeight <= text.rectTransform.rect.height + 1F, "Caption fits button: " + button.name);
                var hits = new List<RaycastResult>();
                var data = new PointerEventData(EventSystem.current) { position = rectTransform.TransformPoint(rectTransform.rect.center) };
                EventSystem.current.RaycastAll(data, hits);
                // The nearest hit must be the button's own object; any raycast-target graphic in
                // front of it, such as the caption, fails the check.
                Require(hits.Count > 0 && hits[0].gameObject == button.gameObject, "Button raycast reaches " + button.name);
            }
            Capture(menu, Path.Combine(output, "MainMenu.png"));

            menu.levelMapButton.onClick.Invoke();
            while (!FindFirstObjectByType<LevelSelectionView>()) yield return null;
            // Waits for the view to exist, then for its transition, before counting cards.
            var selection = FindFirstObjectByType<LevelSelectionView>();
            while (selection.IsTransitioning) yield return null;
            Require(selection.levelButtons.Length == 8, "Level selection opens eight night cards");
            selection.Close();
            while (menu.IsTransitioning) yield return null;

            menu.settingsButton.onClick.Invoke();
            // Opening displays the window after its asset finishes loading.
            while (!SettingsPanel.IsOpen) yield return null;
            while (FindFirstObjectByType<SettingsPanel>().IsTransitioning) yield return null;
            Require(SettingsPanel.IsOpen, "Settings window opens");
            SettingsPanel.CloseAll();
            while (menu.IsTransitioning) yield return null;

            menu.newGameButton.onClick.Invoke();
            menu.newGameButton.onClick.Invoke();
            // One tap may display a confirmation instead of loading the scene.
            float end = Time.realtimeSinceStartup + 30;
            // Loops while the active scene is not the new-game scene or a MenuScenes load is still
            // pending; after 30 s of real time it throws, which Start reports as a failure.
            string expectedScene = TutorialFlow.NewGameScene;
            while (SceneManager.GetActiveScene().path != expectedScene || MenuScenes.Loading)
            {
                if (Time.realtimeSinceStartup > end) throw new Exception("New Game load timed out");
                yield return null;
            }
            yield return null; yield return null;
            var controller = FindFirstObjectByType<GameController>();
            var perspective = FindFirstObjectByType<PerspectiveLevels.PerspectivePresentation>();
            var artist = FindFirstObjectByType<PerspectiveLevels.ArtistUI.ArtistHud>();
            Require(controller && controller.LevelIndex == 0 && controller.State != null,
                "New Game starts the first night (tutorial until it is completed)");
            Require(perspective && perspective.fog.IsActive && artist && artist.controller == controller,
                "Current perspective fog and artist HUD are loaded");
            // sceneCount 1 shows the previous scene was replaced rather than added to.
            Require(Time.timeScale == 1 && SceneManager.sceneCount == 1, "New Game loads one scene at normal speed");
            // UI verification is meaningful at the product resolution.
            if (Screen.width >= 1280)
                PerspectiveLevels.ArtistUI.ArtistUiPlayCheck.Capture(artist, Path.Combine(output, "PerspectiveNight01.png"));
            // MenuScenes.Load returns false when another load is pending or the scene is missing
            // from the build.
            Require(MenuScenes.Load(MenuScenes.Menu), "Menu can be loaded again");
            end = Time.realtimeSinceStartup + 30;
            while (SceneManager.GetActiveScene().path != MenuScenes.Menu || MenuScenes.Loading)
            {
                if (Time.realtimeSinceStartup > end) throw new Exception("Menu reload timed out");
                yield return null;
            }
            yield return null; yield return null;
            menu = FindFirstObjectByType<MainMenuView>();
            while (menu.IsTransitioning) yield return null;
            Require(menu && FindObjectsByType<AudioListener>(FindObjectsSortMode.None).Length == 1, "Reloaded menu has one audio listener");
            yield return new WaitForSecondsRealtime(.2F);
            Require(IsColor(menu.newGameButton, menu.newGameButton.colors.normalColor),
                "Reloaded menu has no stuck New Game highlight");

            // before-quit.txt is saved first, so the passed checks exist on disk even if quitting
            // never fires.
            Application.quitting += OnQuit;
            File.WriteAllLines(Path.Combine(output, "before-quit.txt"), checks);
            menu.quitButton.onClick.Invoke();
            yield return new WaitForSecondsRealtime(2);
            // If the player still runs after two real seconds, OnQuit never set the flag and the
            // run fails.
            if (!quitObserved) throw new Exception("Quit button did not close the player");
        }

        void OnQuit()
        {
            // Application.Quit(1) in the failure path also raises quitting, and this guard keeps
            // that from producing passed.txt.
            if (failed) return;
            quitObserved = true;
            checks.Add("Quit button triggered Application.quitting");
            File.WriteAllLines(Path.Combine(output, "passed.txt"), checks);
        }

        void OnDestroy() { Application.quitting -= OnQuit; }

        /// <summary>
        /// Reads the colour the button's transition has set on its target graphic's CanvasRenderer
        /// and compares it with the expected state colour times colorMultiplier, within 0.01 per
        /// channel. With multiplier 1, a white normal colour expects (1,1,1,1).
        /// </summary>
        static bool IsColor(Button button, Color expected)
        {
            var actual = button.targetGraphic.canvasRenderer.GetColor();
            expected *= button.colors.colorMultiplier;
            return Mathf.Abs(actual.r - expected.r) < .01F && Mathf.Abs(actual.g - expected.g) < .01F
                && Mathf.Abs(actual.b - expected.b) < .01F && Mathf.Abs(actual.a - expected.a) < .01F;
        }

        /// <summary>
        /// Draws the menu's active graphics into an offscreen screen-sized texture by hand and
        /// saves it as a PNG. Each graphic is rebuilt, its mesh copied and moved into pixel
        /// coordinates, and then drawn with a copy of its rendering material.
        /// </summary>
        public static void Capture(MainMenuView menu, string path)
        {
            Canvas.ForceUpdateCanvases();
            var target = new RenderTexture(Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32);
            target.Create(); var previous = RenderTexture.active; RenderTexture.active = target;
            // Clears to a dark background so transparent areas are not undefined.
            GL.Clear(true, true, new Color(.025F, .030F, .045F));
            // The pixel matrix makes vertex positions map one to one onto texture pixels.
            GL.PushMatrix(); GL.LoadPixelMatrix(0, target.width, 0, target.height);
            try
            {
                foreach (var graphic in menu.GetComponentsInChildren<Graphic>())
                {
                    graphic.Rebuild(CanvasUpdate.PreRender);
                    var mesh = Instantiate(graphic.canvasRenderer.GetMesh());
                    var vertices = mesh.vertices;
                    // Mesh vertices are local to the graphic; they go to world space, then to
                    // screen points with no camera.
                    for (int v = 0; v < vertices.Length; v++) vertices[v] = RectTransformUtility.WorldToScreenPoint(null, graphic.transform.TransformPoint(vertices[v]));
                    mesh.vertices = vertices;
                    var material = new Material(graphic.materialForRendering); material.mainTexture = graphic.mainTexture;
                    // Alpha is multiplied by the alpha inherited from parent groups, so faded
                    // elements appear faded.
                    var color = graphic.canvasRenderer.GetColor(); color.a *= graphic.canvasRenderer.GetInheritedAlpha();
                    material.SetColor("_Color", color);
                    // For Alpha8 textures such as font atlases, adding white to RGB keeps the
                    // glyph mask while _Color gives the text its colour.
                    if (graphic.mainTexture is Texture2D source && source.format == TextureFormat.Alpha8)
                        material.SetVector("_TextureSampleAdd", new Vector4(1, 1, 1, 0));
                    material.SetPass(0); Graphics.DrawMeshNow(mesh, Matrix4x4.identity);
                    // The copied mesh and material are destroyed each pass so repeated captures do
                    // not accumulate objects.
                    Destroy(material); Destroy(mesh);
                }
            }
            finally { GL.PopMatrix(); }
            var image = new Texture2D(target.width, target.height, TextureFormat.RGB24, false);
            // ReadPixels reads from RenderTexture.active, which is still the target here, so the
            // active texture is restored only afterwards.
            image.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0); image.Apply();
            File.WriteAllBytes(path, image.EncodeToPNG()); Destroy(image);
            RenderTexture.active = previous; target.Release(); Destroy(target);
        }
    }
}
