/*
 * Connects on-screen buttons to a level's game controller and runs the pause menu and result panel
 * as two sliding menus, only one of which is shown at a time. HudAction buttons pass their command
 * to the nearest parent ArtistHud, which checks the pause and transition flags before each action.
 * ExitMenus hides whichever menu is open before running an action. Pausing sets Time.timeScale to
 * zero and later restores the saved value. Refresh runs every LateUpdate to redraw counters, set
 * button states and open or close the result panel. ArtistUiPlayCheck is started by a command-line
 * flag, plays three nights through these controls, asserts each step, saves screenshots and quits
 * with a pass or fail exit code.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Solnorel.PerspectiveLevels.ArtistUI {
    /// <summary>
    /// Binds one Button to one HudCommand; the required Button guarantees the GetComponent calls in
    /// OnEnable and OnDisable find a target.
    /// </summary>
    [RequireComponent(typeof(Button))]
    public sealed class HudAction : MonoBehaviour {
        public HudCommand command;
        public Text counter;
        /// <summary>
        /// Adding the listener in OnEnable and removing it in OnDisable keeps one listener per
        /// enabled period, so re-enabling the object never makes a click fire twice.
        /// </summary>
        void OnEnable() {
            GetComponent<Button>().onClick.AddListener(Invoke);
        }
        void OnDisable() {
            GetComponent<Button>().onClick.RemoveListener(Invoke);
        }
        public void Invoke() {
            // The HUD is looked up on every click rather than cached, so a button with no
            // ArtistHud above it does nothing.
            ArtistHud hud = GetComponentInParent<ArtistHud>();
            if (!hud) return;
            // Pause maps to TogglePause, so the same button also resumes; a command not listed
            // here does nothing.
            switch (command) {
            case HudCommand.Undo: hud.Undo(); break;
            case HudCommand.Hint: hud.Hint(); break;
            case HudCommand.Restart: hud.Restart(); break;
            case HudCommand.Next: hud.Next(); break;
            case HudCommand.Pause: hud.TogglePause(); break;
            case HudCommand.Resume: hud.Resume(); break;
            case HudCommand.CloseResult: hud.Dismiss(); break;
            case HudCommand.Settings: hud.OpenSettings(); break;
            case HudCommand.MainMenu: hud.MainMenu(); break;
            }
        }
    }

    /// <summary>
    /// Order 300 runs this component's Update and LateUpdate after scripts with lower order values
    /// in the same frame, including those left at the default of zero.
    /// </summary>
    [DefaultExecutionOrder(300)]
    public sealed class ArtistHud : MonoBehaviour {
        public PerspectivePresentation presentation;
        public GameController controller;
        public Text nightTitle, lampCount, fireCount, undoCount, hintCost, resultTitle, resultDetail;
        public Button undo, hint, restart, next, closeResult;
        public Image fireFill;
        public LanternGlow lantern;
        public RectTransform topLeft, topRight;
        public GameObject resultPanel, pausePanel;
        public Button resultUndo, resultRestart, resultNext;
        public Button pause, resume;
        /// <summary>
        /// Status seen by the previous Refresh; a difference marks a new outcome and clears the
        /// dismissal.
        /// </summary>
        GameStatus lastStatus;
        /// <summary>
        /// Set by Dismiss to keep the result panel closed for the current status only.
        /// </summary>
        bool dismissed;
        /// <summary>
        /// Main-menu button of the result panel, found in Awake; if several match, the last one
        /// found is kept, and it stays null if none does.
        /// </summary>
        Button resultMainMenu;
        // The two menus share the screen: only one of them may be showing, animating or
        // receiving input at any time.
        Features.MenuSlideMotion pauseMotion, resultMotion;
        /// <summary>
        /// transitionBusy covers slides this HUD started, settingsActive lasts from OpenSettings
        /// until SettingsClosed, and sceneLeaving stays set once a scene change has begun, blocking
        /// all later menu actions.
        /// </summary>
        bool transitionBusy, settingsActive, sceneLeaving;
        /// <summary>
        /// Time scale saved at the moment of pausing, so resuming from 0.5 returns to 0.5 rather
        /// than to 1.
        /// </summary>
        float priorTimeScale = 1f;
        public bool IsPaused { get; private set; }
        public int HintsLeft => controller ? controller.HintsLeft : 0;
        /// <summary>
        /// The motion fields are checked for null before reading IsAnimating, so a missing panel
        /// never blocks input.
        /// </summary>
        public bool MenuTransitioning => transitionBusy || sceneLeaving
            || (pauseMotion && pauseMotion.IsAnimating) || (resultMotion && resultMotion.IsAnimating);

        void Awake() {
            Features.HudExtras.Install(this);
            // Inactive children are included because the result panel may be inactive when Awake
            // runs.
            if (resultPanel) foreach (HudAction a in resultPanel.GetComponentsInChildren<HudAction>(true))
                if (a.command == HudCommand.MainMenu) resultMainMenu = a.GetComponent<Button>();
            // Both motions are built before the panels are deactivated below.
            pauseMotion = Features.MenuSlideMotion.For(pausePanel, false);
            resultMotion = Features.MenuSlideMotion.For(resultPanel, false);
            // Both groups start hidden; Refresh shows the result panel once the game state says so.
            pausePanel.SetActive(false);
            resultPanel.SetActive(false);
        }
        /// <summary>
        /// Escape goes through TogglePause, the same path as the pause button, so it also closes an
        /// open settings panel.
        /// </summary>
        void Update() {
            if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) TogglePause();
        }
        /// <summary>
        /// When the result panel is up, for example after the fire runs out, it slides away first
        /// and the undo runs in the callback; otherwise the undo is immediate and LateUpdate
        /// redraws.
        /// </summary>
        public void Undo() { if (IsPaused || MenuTransitioning || !controller || !controller.CanUndo) return; if (resultMotion.IsShown) ExitMenus(() => { controller.Undo(); Refresh(); }); else controller.Undo(); }
        /// <summary>
        /// Refreshes at once so the hint counter and button state change in the same frame.
        /// </summary>
        public void Hint() { if (IsPaused || MenuTransitioning || !controller || !controller.CanHint) return; controller.ShowHint(); Refresh(); }
        /// <summary>
        /// Has no pause check, so Restart also works from the pause menu; ExitMenus restores time
        /// before the controller restarts.
        /// </summary>
        public void Restart() {
            ExitMenus(() => { dismissed = false; if (controller) controller.Restart(); Refresh(); });
        }
        public void Next() {
            // Only a won board advances; sceneLeaving is set before the load so Refresh cannot
            // reopen the result panel during the change.
            if (IsPaused || !presentation || !controller || controller.Status != GameStatus.Won) return;
            ExitMenus(() => { sceneLeaving = true; presentation.Next(); });
        }
        /// <summary>
        /// The flag is set only after the panel has slid away; Refresh then keeps it closed until
        /// the status changes.
        /// </summary>
        public void Dismiss() { ExitMenus(() => { dismissed = true; Refresh(); }); }
        public void MainMenu() {
            // A failed load leaves this level interactive instead of a dead, scene-less app.
            ExitMenus(() => { sceneLeaving = Launcher.MenuScenes.Load(Launcher.MenuScenes.Menu); if (!sceneLeaving) Refresh(); });
        }
        // Exiting (or replacing) the level state first hides a menu so it animates away
        // instead of vanishing in one frame, then performs the action against hidden state.
        void ExitMenus(System.Action action) {
            // Settings owns its own slide; replacing it now would orphan its callback and
            // leave the settings panel to fire out of a dead run later.
            if (MenuTransitioning || settingsActive || Launcher.MenuScenes.Loading) return;
            // transitionBusy blocks re-entry while the hide runs; panels are deactivated, time is
            // restored and the flag cleared before the action, so the action sees an unpaused,
            // idle HUD.
            transitionBusy = true;
            // Pause is tested first; with neither menu shown, the else branch runs the action
            // within this same call.
            Features.MenuSlideMotion open = pauseMotion.IsShown ? pauseMotion : resultMotion.IsShown ? resultMotion : null;
            if (open) open.Hide(() => { pausePanel.SetActive(false); resultPanel.SetActive(false); RestoreTime(); transitionBusy = false; action(); });
            else { pausePanel.SetActive(false); resultPanel.SetActive(false); RestoreTime(); transitionBusy = false; action(); }
        }
        public void TogglePause() {
            // While settings is open, Escape or Pause only closes it; SettingsClosed then brings
            // the pause menu back.
            if (Features.SettingsPanel.IsOpen) { Features.SettingsPanel.CloseAll(); return; }
            if (MenuTransitioning || settingsActive) return;
            if (IsPaused) Resume();
            else if (controller && controller.State != null) {
                priorTimeScale = Time.timeScale;
                // Time freezes at once, before any slide, so gameplay stops in the same frame as
                // the press.
                IsPaused = true; Time.timeScale = 0f; controller.SetHover(-1);
                transitionBusy = true;
                // An open result panel slides out first and the pause menu follows in its
                // callback, keeping one menu on screen; transitionBusy is cleared only when the
                // pause slide finishes.
                if (resultMotion.IsShown) resultMotion.Hide(() => { resultPanel.SetActive(false); ShowPause(); });
                else ShowPause();
                // Immediate refresh turns off Undo and Hint while the pause menu is still sliding
                // in.
                Refresh();
            }
        }
        /// <summary>
        /// After the slide, focus moves to Resume so keyboard or gamepad input lands on a control.
        /// </summary>
        void ShowPause() { pauseMotion.Show(() => { transitionBusy = false; Focus(resume); }); }
        public void Resume() {
            if (!IsPaused || MenuTransitioning || settingsActive) return;
            transitionBusy = true;
            // Time is restored before Refresh, so a finished board that was not dismissed gets its
            // result panel back.
            pauseMotion.Hide(() => { pausePanel.SetActive(false); RestoreTime(); transitionBusy = false; Refresh(); });
        }
        public void OpenSettings() {
            // Settings opens only from the pause menu; the game stays paused and transitionBusy
            // stays set until SettingsClosed shows the pause menu again.
            if (!IsPaused || MenuTransitioning || settingsActive) return;
            settingsActive = true;
            transitionBusy = true;
            pauseMotion.Hide(() => {
                pausePanel.SetActive(false);
                // The handler is added only once the pause menu is hidden, and is removed in
                // SettingsClosed, OnDisable and OnDestroy.
                Features.SettingsPanel.Closed += SettingsClosed;
                // Fall back to the running UI's font when there is no title text.
                Features.SettingsPanel.Open(nightTitle ? nightTitle.font : Features.UiKit.FontFrom(this));
            });
        }
        void SettingsClosed() {
            // Unsubscribing first makes the handler run once per opening.
            Features.SettingsPanel.Closed -= SettingsClosed;
            settingsActive = false;
            // A disabled or destroyed run must not be restaged.
            if (!this || !isActiveAndEnabled) return;
            pauseMotion.Show(() => { transitionBusy = false; Focus(resume); });
        }
        /// <summary>
        /// Time.timeScale is changed only if this HUD paused it, so calling this from OnDisable
        /// while unpaused leaves any other time scale alone; IsPaused is always cleared.
        /// </summary>
        void RestoreTime() { if (IsPaused) Time.timeScale = priorTimeScale; IsPaused = false; }
        // Anything holding a paused game (disable, restart, scene change) must not strand
        // the process on Time.timeScale == 0.
        void OnDisable() { Features.SettingsPanel.Closed -= SettingsClosed; RestoreTime(); }
        void OnDestroy() { Features.SettingsPanel.Closed -= SettingsClosed; RestoreTime(); }
        static void Focus(Button button) {
            // Skips missing or inactive buttons and runs without an EventSystem, so focusing is
            // never required.
            if (button && button.gameObject.activeInHierarchy && EventSystem.current)
                EventSystem.current.SetSelectedGameObject(button.gameObject);
        }
        /// <summary>
        /// In Explicit mode the unset up and down links lead nowhere, so each button can move only
        /// to the other one.
        /// </summary>
        static void SetResultNavigation(Button button, Button other) {
            if (!button || !other) return;
            button.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnLeft = other, selectOnRight = other };
        }
        /// <summary>
        /// Runs every frame, so the fields set during Update are shown in the same frame.
        /// </summary>
        void LateUpdate() { Refresh(); }
        public void Refresh() {
            // Nothing is drawn until the controller has a level state.
            if (!controller || controller.State == null) return;
            GameController game = controller;
            // Tutorial levels are recognised by their id prefix; a null id counts as a regular
            // night.
            bool tutorial = game.Level.id != null && game.Level.id.StartsWith("tutorial");
            nightTitle.text = tutorial ? $"ОБУЧЕНИЕ {game.Level.number}  ·  {game.Level.title}" : $"НОЧЬ {game.Level.number}  ·  {game.Level.title}";
            lampCount.text = $"ФОНАРИ  {game.State.LitCount} / {game.Map.LampCount}";
            fireCount.text = game.Rules.Fire(game.State.flame);
            // Includes inactive children, so counters inside hidden menus stay current; only Undo
            // and Hint counters are written, and unlimited hints show as ∞.
            foreach (HudAction actionView in GetComponentsInChildren<HudAction>(true))
                if (actionView.counter) {
                    if (actionView.command == HudCommand.Undo) actionView.counter.text = game.UndosLeft.ToString();
                    if (actionView.command == HudCommand.Hint) actionView.counter.text = game.HintsLimited ? HintsLeft.ToString() : "∞";
                }
            // The lantern gets the flame fraction; the play check asserts that its shader's
            // _Charge matches it.
            if (lantern) { lantern.charge = game.FlameFrac; lantern.Refresh(); }
            // Actions stay off while paused or changing menu state.
            undo.interactable = !IsPaused && !MenuTransitioning && game.CanUndo;
            hint.interactable = !IsPaused && !MenuTransitioning && game.CanHint;
            bool won = game.Status == GameStatus.Won;
            // Undo and Close on the result panel are always hidden; Restart shows after a loss and
            // Next after a win.
            if (resultUndo) resultUndo.gameObject.SetActive(false);
            if (closeResult) closeResult.gameObject.SetActive(false);
            if (resultRestart) resultRestart.gameObject.SetActive(!won);
            if (resultNext) resultNext.gameObject.SetActive(won);
            // A change of status, such as Won after Playing or Playing again after a restart,
            // cancels an earlier dismissal so the new outcome is shown.
            if (game.Status != lastStatus) { dismissed = false; lastStatus = game.Status; }
            // The result panel shows for a finished board unless dismissed or covered by another menu.
            bool resultOpen = game.Status != GameStatus.Playing && !dismissed && !IsPaused && !sceneLeaving && !settingsActive;
            // When the panel should close, it is hidden only once no slide is running; since
            // Refresh runs every frame, a blocked hide is retried on the next frame.
            if (resultOpen) {
                // Do not allow "Return to menu" to be activated immediately from the retained
                // Restart/Next selection when the result appears.
                Button primary = won ? resultNext : resultRestart;
                // Left and right from Main Menu reach only the primary button, and the reverse, so
                // no other control can be reached from the panel.
                SetResultNavigation(resultMainMenu, primary);
                SetResultNavigation(primary, resultMainMenu);
                // After a win, the first LateUpdate starts the slide; on later frames
                // MenuTransitioning or IsShown skips this, so the animation is not restarted.
                if (!MenuTransitioning && !resultMotion.IsShown)
                    resultMotion.Show(() => Focus(primary));
                // The title depends on the outcome; a win also shows the remaining flame against
                // the full torch value.
                resultTitle.text = won ? "НОЧЬ СПАСЕНА" : "ОГОНЬ ПОГАС";
                resultDetail.text = won
                    ? $"Все фонари горят\nОсталось огня: {game.State.flame} из {game.Torch}"
                    : "Попробуйте снова\nили вернитесь в главное меню";
            } else if (!MenuTransitioning && resultMotion.IsShown)
                resultMotion.Hide(() => resultPanel.SetActive(false));
        }
    }

    // Play-mode verification of the artist controls. Entered only with -artist-ui-check
    // so the normal scene stays untouched.
    public sealed class ArtistUiPlayCheck : MonoBehaviour {
        /// <summary>
        /// Texts of passed checks in order, written to passed.txt once every check has passed.
        /// </summary>
        readonly System.Collections.Generic.List<string> report = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Folder named by the argument after the flag, which receives screenshots and the result
        /// files.
        /// </summary>
        string output;
        /// <summary>
        /// Runs after the first scene loads; it needs the flag followed by a folder and skips if a
        /// checker already exists, and DontDestroyOnLoad keeps it alive across the Next scene
        /// loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin() {
            string[] args = System.Environment.GetCommandLineArgs();
            int at = System.Array.IndexOf(args, "-artist-ui-check");
            if (at < 0 || at + 1 >= args.Length || FindFirstObjectByType<ArtistUiPlayCheck>()) return;
            GameObject go = new GameObject("Artist UI verification");
            ArtistUiPlayCheck check = go.AddComponent<ArtistUiPlayCheck>();
            check.output = args[at + 1];
            System.IO.Directory.CreateDirectory(check.output);
            DontDestroyOnLoad(go);
        }
        /// <summary>
        /// Verify is stepped by hand because C# forbids yield inside a try with a catch; any
        /// exception from a step, including failed Require checks and timeouts, writes failure.txt
        /// and quits with exit code 1.
        /// </summary>
        System.Collections.IEnumerator Start() {
            System.Collections.IEnumerator work = Verify();
            while (true) {
                bool advanced; object current;
                try { advanced = work.MoveNext(); current = advanced ? work.Current : null; }
                catch (System.Exception error) {
                    System.IO.File.WriteAllText(System.IO.Path.Combine(output, "failure.txt"), error.ToString());
                    Debug.LogException(error); Application.Quit(1); yield break;
                }
                if (!advanced) break;
                yield return current;
            }
        }
        /// <summary>
        /// Throws before recording, so the report holds only checks that passed.
        /// </summary>
        void Require(bool ok, string text) { if (!ok) throw new System.Exception(text); report.Add(text); Debug.Log("[ArtistUI] " + text); }
        /// <summary>
        /// Idle means the player is not walking and the view-busy callback, when one is set,
        /// reports false.
        /// </summary>
        bool Idle(GameController game) => !game.Walking && !(game.viewBusy != null && game.viewBusy());
        System.Collections.IEnumerator Verify() {
            // Two frames let the scene's components finish starting before anything is read.
            yield return null; yield return null;
            // Three nights, n from 0 to 2; the HUD is found again each time because Next loads a
            // new scene.
            for (int n = 0; n < 3; n++) {
                ArtistHud hud = FindFirstObjectByType<ArtistHud>();
                GameController game = hud.controller;
                PerspectivePresentation view = hud.presentation;
                Require(game.LevelIndex == n, $"Night {n + 1}: correct scene loaded");
                hud.Refresh();
                Require(Mathf.Approximately(hud.lantern.charge, 1f) && hud.fireCount.text.Contains("100%"), "Initial charge 100 percent; shader receives full charge");
                Require(!hud.undo.interactable, "Undo disabled before first move");
                Require(!view.title.GetComponentInParent<Canvas>(true).isActiveAndEnabled, "Legacy HUD disabled");
                // The solver route from the start is a list of node indices; only the first step
                // is used here to make one move.
                var route = Solver.SolveOptimal(game.Map, game.Rules, game.Map.start, 0UL, 0UL, 0UL).path;
                game.MoveTo(route[0]);
                float end = Time.realtimeSinceStartup + 10f;
                yield return null;
                // Waits until the move finishes, giving up after ten seconds of real time.
                while (!Idle(game)) { if (Time.realtimeSinceStartup > end) throw new System.Exception("Movement timeout"); yield return null; }
                hud.Refresh();
                Require(hud.undo.interactable, "Undo enabled after movement");
                hud.undo.onClick.Invoke();
                yield return null;
                Require(game.State.pos == game.Map.start && game.State.flame == game.Torch, "New Undo button restores position and fire");
                // Three free hints keep the fire; the fourth must refuse without cost.
                for (int use = 1; use <= 3; use++) {
                    hud.hint.onClick.Invoke();
                    yield return null;
                    hud.Refresh();
                    // After hint k the quota reads 3 - k, so 2, 1, 0, while the flame stays at the
                    // full torch value.
                    Require(game.State.flame == game.Torch && game.HintPath.Count > 0 && hud.HintsLeft == 3 - use, $"Free hint {use} keeps fire and decrements quota");
                }
                Require(!hud.hint.interactable, "Hint disabled after third use");
                hud.hint.onClick.Invoke();
                yield return null;
                // Hints stays at 3 because the HUD's CanHint check refuses the fourth request.
                Require(game.Hints == 3 && game.State.flame == game.Torch, "Fourth UI hint is rejected without cost");
                game.MoveTo(route[0]); yield return null;
                while (!Idle(game)) yield return null;
                hud.undo.onClick.Invoke(); yield return null;
                Require(hud.HintsLeft == 0, "Undo never refunds hints");
                // Restart restores the flame, the start position and the hints.
                hud.restart.onClick.Invoke(); yield return null;
                hud.Refresh();
                Require(game.State.flame == game.Torch && game.State.pos == game.Map.start && hud.HintsLeft == 3, "Restart resets game and restores three hints");
                // Pause-menu verification: button, freeze, menu motion and resume.
                game.MoveTo(route[0]);
                yield return null;
                hud.pause.onClick.Invoke();
                yield return null;
                Vector3 atPause = view.player.position;
                float pausedTime = Time.time;
                int pausedFire = game.State.flame;
                Require(hud.IsPaused && hud.pausePanel.activeSelf && Time.timeScale == 0f, "Pause menu freezes game");
                // Called directly, bypassing the disabled buttons, to prove the paused guards in
                // Hint and Undo turn them into no-ops.
                hud.Hint();
                hud.Undo();
                // Real-time wait, since scaled time stands still at timeScale 0.
                yield return new WaitForSecondsRealtime(0.3f);
                Require(view.player.position == atPause && Time.time == pausedTime
                    && game.State.flame == pausedFire && game.Hints == 0,
                    "Pause freezes movement, time and game actions");
                // Capture only once the pause menu has settled.
                while (hud.MenuTransitioning) yield return null;
                if (n == 0) Capture(hud, System.IO.Path.Combine(output, "Night01_Pause.png"));
                hud.resume.onClick.Invoke();
                while (hud.MenuTransitioning) yield return null;
                // Expects 1 because the game ran at that scale before the pause.
                Require(!hud.IsPaused && Time.timeScale == 1f, "Resume restores game time");
                // Let the resumed player finish, then start over.
                while (!Idle(game)) yield return null;
                hud.restart.onClick.Invoke(); yield return null;
                hud.Refresh();
                // Only night one: the flame is set to 2 and then 0 to capture low and empty
                // lantern images, then put back.
                if (n == 0) {
                    int flame = game.State.flame;
                    game.State.flame = 2;
                    hud.Refresh();
                    Require(Mathf.Abs(hud.lantern.EffectMaterial.GetFloat("_Charge") - game.FlameFrac) < 0.0001f, "Lantern shader tracks remaining charge");
                    Capture(hud, System.IO.Path.Combine(output, "Night01_LowCharge.png"));
                    game.State.flame = 0;
                    hud.Refresh();
                    Capture(hud, System.IO.Path.Combine(output, "Night01_Empty.png"));
                    game.State.flame = flame;
                    hud.Refresh();
                }
                // Checks that HUD graphics do not cover board nodes and that each main button
                // receives its own clicks.
                CheckRaycasts(hud, view);
                yield return new WaitForSecondsRealtime(0.2f);
                Capture(hud, System.IO.Path.Combine(output, $"Night{n + 1:00}_UI.png"));
                // The route is solved again after the restart and followed step by step, checking
                // the position after each one.
                route = Solver.SolveOptimal(game.Map, game.Rules, game.Map.start, 0UL, 0UL, 0UL).path;
                foreach (int step in route) {
                    game.MoveTo(step);
                    end = Time.realtimeSinceStartup + 10f;
                    yield return null;
                    while (!Idle(game)) { if (Time.realtimeSinceStartup > end) throw new System.Exception("Movement timeout"); yield return null; }
                    Require(game.State.pos == step, $"Night {n + 1}: MoveTo {step}");
                }
                hud.Refresh();
                Require(game.Status == GameStatus.Won && hud.resultPanel.activeSelf && hud.resultNext.gameObject.activeSelf,
                    $"Night {n + 1}: won, new result panel and next button visible");
                while (hud.MenuTransitioning) yield return null;
                Capture(hud, System.IO.Path.Combine(output, $"Night{n + 1:00}_Won.png"));
                // Without the include-inactive flag only active buttons are counted, so exactly
                // two may be visible.
                Require(hud.resultPanel.GetComponentsInChildren<Button>().Length == 2
                    && !hud.closeResult.gameObject.activeInHierarchy
                    && !hud.resultUndo.gameObject.activeInHierarchy
                    && !hud.resultRestart.gameObject.activeInHierarchy,
                    "Victory contains only main menu and next");
                Require(System.Linq.Enumerable.Any(hud.resultPanel.GetComponentsInChildren<Button>(), b => b.GetComponent<HudAction>() && b.GetComponent<HudAction>().command == HudCommand.MainMenu),
                    "Victory has a main menu action");
                if (n < 2) {
                    hud.next.onClick.Invoke();
                    end = Time.realtimeSinceStartup + 20f;
                    // Waits up to twenty seconds for the next night's scene, for example Night02
                    // when n is 0.
                    while (UnityEngine.SceneManagement.SceneManager.GetActiveScene().path != $"Assets/Solnorel/PerspectiveLevels/Scenes/Night{n + 2:00}_Perspective.unity") {
                        if (Time.realtimeSinceStartup > end) throw new System.Exception("Next button failed");
                        yield return null;
                    }
                    yield return null; yield return null;
                }
            }
            // Reached only if every check passed; the report is saved and the player quits with
            // exit code 0.
            System.IO.File.WriteAllLines(System.IO.Path.Combine(output, "passed.txt"), report);
            Debug.Log("[ArtistUI] ALL_THREE_UI_LEVELS_PASSED");
            Application.Quit(0);
        }
        void CheckRaycasts(ArtistHud hud, PerspectivePresentation view) {
            Canvas.ForceUpdateCanvases();
            EventSystem current = EventSystem.current;
            PointerEventData data = new PointerEventData(current);
            var hits = new System.Collections.Generic.List<RaycastResult>();
            foreach (PerspectiveNode node in view.ActiveBoard.nodes) {
                // Each node's world position is projected through the world camera; a hit on
                // anything under the HUD fails the check.
                data.position = view.worldCamera.WorldToScreenPoint(node.transform.position);
                hits.Clear(); current.RaycastAll(data, hits);
                Require(!System.Linq.Enumerable.Any(hits, h => h.gameObject.GetComponentInParent<ArtistHud>()),
                    $"Playable node {node.index} is not blocked by UI");
            }
            foreach (Button button in new[] { hud.undo, hud.hint, hud.restart, hud.pause }) {
                // A null camera maps the button's centre as an overlay canvas would, and the
                // button itself must be the topmost hit.
                data.position = RectTransformUtility.WorldToScreenPoint(null, button.transform.TransformPoint(((RectTransform)button.transform).rect.center));
                hits.Clear(); current.RaycastAll(data, hits);
                Require(hits.Count > 0 && hits[0].gameObject == button.gameObject, "Button hit target: " + button.name);
            }
        }
        /// <summary>
        /// Renders the world camera into one texture, blits it through the fog material into a
        /// second, draws the HUD graphics on top by hand, then reads the pixels back into a PNG.
        /// </summary>
        public static void Capture(ArtistHud hud, string path) {
            var scene = new RenderTexture(Screen.width, Screen.height, 24, RenderTextureFormat.ARGB32);
            scene.Create();
            var world = new RenderTexture(Screen.width, Screen.height, 24, RenderTextureFormat.ARGB32);
            world.Create();
            RenderTexture oldTarget = RenderTexture.active;
            try {
                var request = new UnityEngine.Rendering.Universal.UniversalRenderPipeline.SingleCameraRequest { destination = world };
                UnityEngine.Rendering.RenderPipeline.SubmitRenderRequest(hud.presentation.worldCamera, request);
                UnityEngine.Rendering.RenderPipeline.SubmitRenderRequest(hud.presentation.worldCamera, request);
                Graphics.Blit(world, scene, hud.presentation.fog.output.material);
                Canvas.ForceUpdateCanvases();
                // Drawing targets the scene texture; the pixel matrix below uses bottom-left
                // origin screen coordinates, matching WorldToScreenPoint.
                RenderTexture.active = scene;
                GL.PushMatrix();
                GL.LoadPixelMatrix(0, scene.width, 0, scene.height);
                try {
                    // This capture has no screen-space camera; a null camera maps the UI
                    // like ScreenSpaceOverlay.
                    foreach (Graphic graphic in hud.GetComponentsInChildren<Graphic>()) {
                        if (!graphic.isActiveAndEnabled) continue;
                        graphic.Rebuild(CanvasUpdate.PreRender);
                        // A copy of the mesh is changed so the canvas renderer's own mesh keeps
                        // its local vertices.
                        Mesh mesh = Object.Instantiate(graphic.canvasRenderer.GetMesh());
                        Vector3[] vertices = mesh.vertices;
                        for (int i = 0; i < vertices.Length; i++)
                            vertices[i] = RectTransformUtility.WorldToScreenPoint(null, graphic.transform.TransformPoint(vertices[i]));
                        mesh.vertices = vertices;
                        Material material = new Material(graphic.materialForRendering);
                        material.mainTexture = graphic.mainTexture;
                        Color tint = graphic.canvasRenderer.GetColor();
                        // Inherited alpha from parent groups is applied so faded elements look as
                        // they do on screen.
                        tint.a *= graphic.canvasRenderer.GetInheritedAlpha();
                        material.SetColor("_Color", tint);
                        Texture2D texture = graphic.mainTexture as Texture2D;
                        // Alpha8 textures carry alpha only; adding white to the colour channels
                        // lets the tint colour the glyphs, as the default UI shader does.
                        if (texture != null && texture.format == TextureFormat.Alpha8)
                            material.SetVector("_TextureSampleAdd", new Vector4(1f, 1f, 1f, 0f));
                        material.SetPass(0);
                        Graphics.DrawMeshNow(mesh, Matrix4x4.identity);
                        // Per-graphic copies are destroyed at once so repeated captures do not
                        // pile them up.
                        Object.Destroy(material);
                        Object.Destroy(mesh);
                    }
                } finally { GL.PopMatrix(); }
                RenderTexture.active = scene;
                // RGB24 drops alpha, so the PNG is opaque.
                var texture2D = new Texture2D(scene.width, scene.height, TextureFormat.RGB24, false);
                texture2D.ReadPixels(new Rect(0, 0, scene.width, scene.height), 0, 0);
                texture2D.Apply();
                System.IO.File.WriteAllBytes(path, texture2D.EncodeToPNG());
                Object.Destroy(texture2D);
            } finally {
                // The previous render target is restored and both textures released even when the
                // capture throws.
                RenderTexture.active = oldTarget;
                scene.Release(); world.Release(); Object.Destroy(scene); Object.Destroy(world);
            }
        }
    }
}
