/*
 * Runs the on-screen side of a puzzle night. It listens to a GameController's events, builds the
 * board and player figure when a level loads, animates each step in a coroutine and redraws the
 * HUD from controller state. A level index other than startLevel loads a different scene instead
 * of being built here. The shared moving flag blocks the controller (through viewBusy) and pointer
 * input while a walk plays. Hover and clicks pick the nearest node on screen, and keys go through
 * the ArtistHud when one exists. When launched with an -ink-audit directory, it also writes a
 * playthrough log, per-night JSON snapshots and a screenshot of each win.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Solnorel.Features;
using Solnorel.Launcher;
using Solnorel.PerspectiveLevels.ArtistUI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Solnorel.PerspectiveLevels
{
    /// <summary>
    /// Order 100 makes this component's Awake, Start and Update run after components at the default
    /// order 0.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class PerspectivePresentation : MonoBehaviour
    {
        /// <summary>
        /// Indexed by LevelIndex in SceneFor; a missing or empty entry falls back to a path built
        /// from the night number.
        /// </summary>
        [Header("Сцены ночей этой кампании (пусто — NightNN_Perspective по номеру ночи)")]
        public string[] levelScenes;
        /// <summary>
        /// Used by Next at the campaign's last level and by Load when play wraps from the last
        /// level back to index 0.
        /// </summary>
        [Tooltip("Сцена после последней ночи кампании (например, после обучения — ночь 1). Пусто — по кругу.")]
        public string afterLastScene;
        [Header("Ходьба")]
        [Range(0f, 0.3f)] public float squash = 0.12f;
        /// <summary>
        /// Base duration of one step; Walk stretches it by up to 1.6 times on curved streets.
        /// </summary>
        [Min(0.05f)] public float stepSeconds = 0.24f;
        [Header("Тряска камеры")]
        [Tooltip("Лёгкий толчок на каждом шаге.")]
        [Range(0f, 0.2f)] public float stepShake = 0.018f;
        [Tooltip("Толчок, когда фонарщик остановился.")]
        [Range(0f, 0.3f)] public float stopShake = 0.055f;
        public GameController controller;
        public PerspectiveBoard[] boards;
        public PerspectiveBoard previewBoard;
        public GameObject playerPrefab;
        public Camera worldCamera;
        public OvalFogOutput fog;
        public Sfx sounds;
        /// <summary>
        /// Level index this scene owns; Load builds a board only when the controller's LevelIndex
        /// equals it, and otherwise switches scenes.
        /// </summary>
        public int startLevel;
        public Text title;
        public Text fireText, lampsText, undoText, hintText, resultText;
        public Image fireFill;
        public GameObject resultPanel;
        public Button undoButton, hintButton;
        public Transform player;
        PathPreview pathPreview;
        readonly List<string> audit = new();
        /// <summary>
        /// Node indexes in arrival order, starting with Map.start; written into each snapshot.
        /// </summary>
        readonly List<int> visited = new();
        /// <summary>
        /// Set by Step and cleared by Snap or CheckStop, so the stop shake fires at most once per
        /// run of steps.
        /// </summary>
        bool walkedSinceStop;
        PerspectiveBoard board;
        Coroutine walk;
        /// <summary>
        /// moving is true while Walk runs. loadingScene is set when a scene load starts and is
        /// never cleared here, so after that Refresh, Update and further loads do nothing.
        /// </summary>
        bool moving, loadingScene;
        ArtistHud artistHud;
        string auditDir;
        /// <summary>
        /// Authored local scale of the flame, multiplied each frame by the breathing factor.
        /// </summary>
        Vector3 flameScale;
        Transform flame;
        FlameFX flameFx;

        public PerspectiveBoard ActiveBoard => board;

        void Awake()
        {
            // Needs a LevelCameraSettings in a parent; the search includes inactive children and
            // may leave artistHud null.
            artistHud = GetComponentInParent<LevelCameraSettings>().GetComponentInChildren<ArtistHud>(true);
            string[] args = System.Environment.GetCommandLineArgs();
            // Expects "-ink-audit <dir>". If the flag is the last argument, auditDir stays null
            // and all audit output is off.
            int auditIndex = System.Array.IndexOf(args, "-ink-audit");
            if (auditIndex >= 0 && auditIndex + 1 < args.Length)
            {
                auditDir = args[auditIndex + 1];
                System.IO.Directory.CreateDirectory(auditDir);
            }
            controller.LevelLoaded += Load;
            controller.StateChanged += Refresh;
            controller.HintChanged += Refresh;
            controller.HoverChanged += Refresh;
            controller.Stepped += Step;
            controller.Undone += Snap;
            controller.Restarted += Snap;
            controller.Finished += Finished;
            // Refresh and CheckStop both listen to StateChanged; multicast delegates run in
            // subscription order, so the HUD updates before the stop check.
            controller.StateChanged += CheckStop;
            // While the lamplighter is mid-walk, clicks/undo/restart wait —
            // otherwise Snap() yanks him across the street
            controller.viewBusy = () => moving;
        }
        /// <summary>
        /// Keeps startLevel inside [0, LevelCount-1]; with no levels, Max(0, -1) yields 0.
        /// </summary>
        void Start() => controller.Play(Mathf.Clamp(startLevel, 0, Mathf.Max(0, controller.LevelCount - 1)));
        public void ChooseLevel(int index) => controller.Play(index);
        public void Next()
        {
            // The floor of 1 keeps the modulo below from dividing by zero.
            int count = Mathf.Max(1, controller.LevelCount);
            // At the last level with afterLastScene set, the campaign is left. Otherwise it wraps:
            // with 5 levels, index 4 goes to (4+1)%5 = 0.
            if (controller.LevelIndex >= count - 1 && !string.IsNullOrEmpty(afterLastScene))
            {
                if (loadingScene)
                    return;
                loadingScene = true;
                MenuScenes.Load(afterLastScene);
            }
            else
            {
                controller.Play((controller.LevelIndex + 1) % count);
            }
        }
        /// <summary>
        /// Example: index 2 with no entry gives Night03_Perspective.unity under the Scenes folder.
        /// </summary>
        string SceneFor(int index)
        {
            if (levelScenes != null && index >= 0 && index < levelScenes.Length && !string.IsNullOrEmpty(levelScenes[index]))
                return levelScenes[index];
            return $"Assets/Solnorel/PerspectiveLevels/Scenes/Night{index + 1:00}_Perspective.unity";
        }

        void Load()
        {
            // Loading a level this scene doesn't own switches scenes. Example: startLevel 4 of 5
            // levels wrapping to index 0 loads afterLastScene if it is set, and SceneFor(0)
            // otherwise.
            if (controller.LevelIndex != startLevel)
            {
                if (loadingScene)
                    return;
                loadingScene = true;
                UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(
                    controller.LevelIndex == 0 && startLevel == controller.LevelCount - 1 && controller.LevelCount > 1
                    && !string.IsNullOrEmpty(afterLastScene) ? afterLastScene : SceneFor(controller.LevelIndex));
                return;
            }
            // Stops a running walk before the board it reads from is destroyed.
            if (walk != null) StopCoroutine(walk);
            moving = false;
            if (previewBoard) previewBoard.gameObject.SetActive(false);
            // previewBoard is reused and never destroyed. Instantiated boards are deactivated
            // first because Destroy only takes effect at the end of the frame.
            if (board && board != previewBoard)
            {
                board.gameObject.SetActive(false);
                Destroy(board.gameObject);
            }
            if (player) Destroy(player.gameObject);
            // Index clamped into boards; at least one board prefab is required when there is no
            // preview board.
            board = previewBoard ? previewBoard : Instantiate(boards[Mathf.Clamp(controller.LevelIndex, 0, boards.Length - 1)]);
            board.gameObject.SetActive(true);
            if (board.previewCharacter) board.previewCharacter.gameObject.SetActive(false);
            // The aspect is set before Refit/Frame so framing uses the current window shape; the
            // Max(1, height) guard avoids dividing by zero.
            worldCamera.aspect = Screen.width / (float)Mathf.Max(1, Screen.height);
            if (board.fitOnLoad) board.Refit(worldCamera);
            else board.Frame(worldCamera);
            player = Instantiate(playerPrefab).transform;
            if (!pathPreview) pathPreview = new GameObject("Path preview (dashes)").AddComponent<PathPreview>();
            // The dash material comes from the first node's marker, or is null when there are no
            // nodes or no marker.
            var dashMaterial = board.nodes.Length > 0 && board.nodes[0].marker ? board.nodes[0].marker.sharedMaterial : null;
            pathPreview.Setup(controller, board, dashMaterial);
            var card = player.GetComponent<PerspectiveStandee>();
            card.viewCamera = worldCamera;
            card.levelSettings = GetComponentInParent<LevelCameraSettings>();
            // If no flame is found at this path, the flame block in Update is skipped.
            flame = player.Find("Artwork (flat sprite)/Flame");
            if (flame)
            {
                flameScale = flame.localScale;
                flameFx = flame.GetComponent<FlameFX>();
                if (!flameFx)
                    flameFx = flame.gameObject.AddComponent<FlameFX>();
            }
            title.text = $"НОЧЬ {controller.Level.number}  ·  {controller.Level.title}";
            visited.Clear();
            visited.Add(controller.Map.start);
            // Snap puts the new player on State.pos and refreshes the HUD.
            Snap();
            Audit($"LEVEL {controller.LevelIndex + 1}: torch={controller.Torch}, lamps={controller.Map.LampCount}, " +
                  $"nodes={controller.Map.NodeCount}, fog={fog.IsActive}");
            SaveState();
        }

        /// <summary>
        /// Teleports the player to the current state's node with no animation, using the same 0.04
        /// lift as Walk; called on load, undo and restart.
        /// </summary>
        void Snap()
        {
            if (walk != null) StopCoroutine(walk);
            moving = false;
            walk = null;
            walkedSinceStop = false;
            if (board && player && controller.State != null)
                player.position = board.nodes[controller.State.pos].transform.position + Vector3.up * 0.04f;
            if (player)
            {
                // keep the facing side, drop any squash
                var standee = player.GetComponent<PerspectiveStandee>();
                // Resets artwork scale to (±1, 1, 1), keeping only the sign of x.
                if (standee)
                    standee.artwork.transform.localScale = new Vector3(standee.artwork.transform.localScale.x < 0f ? -1f : 1f, 1, 1);
                var legs = player.GetComponentInChildren<WalkRig>();
                if (legs) legs.Walking = false;
            }
            Refresh();
        }

        void Step(StepInfo step)
        {
            // A new step cancels any unfinished walk; Walk then starts from wherever the player
            // currently stands.
            if (walk != null) StopCoroutine(walk);
            visited.Add(step.to);
            walk = StartCoroutine(Walk(step));
            walkedSinceStop = true;
            Audit($"MOVE {step.from}->{step.to}, flame={controller.State.flame}, lit={controller.State.LitCount}, events={step.events}");
        }

        /// <summary>
        /// Moves the player from its current position to the target node over a computed duration,
        /// with a hop, squash and facing. It then lands exactly on the target, plays the arrival
        /// sound and refreshes.
        /// </summary>
        IEnumerator Walk(StepInfo step)
        {
            moving = true;
            Vector3 from = player.position, target = board.nodes[step.to].transform.position + Vector3.up * 0.04f;
            var card = player.GetComponent<PerspectiveStandee>();
            // face along the walk in camera-right terms
            float dx = Vector3.Dot(target - from, worldCamera.transform.right);
            // Keeps the current facing sign, and treats a zero x scale as facing right.
            float facing = card ? Mathf.Sign(card.artwork.transform.localScale.x == 0f ? 1f : card.artwork.transform.localScale.x) : 1f;
            // Only movement of more than 0.01 along camera-right flips the figure; mostly vertical
            // moves keep the old facing.
            if (Mathf.Abs(dx) > 0.01f) facing = dx < 0f ? -1f : 1f;
            var legs = player.GetComponentInChildren<WalkRig>();
            if (legs) legs.Walking = true;
            Transform originNode = board.nodes[step.from].transform;
            PerspectiveStreet street = board.FindStreet(originNode, board.nodes[step.to].transform);
            // A street with bends or raise is followed through Evaluate, and the duration is
            // scaled by street length over straight distance, clamped to 1–1.6. Example: length 3
            // over distance 2 gives 1.5 × 0.24 = 0.36 s.
            bool curved = street && (street.bends.Count > 0 || street.Raise > 0f);
            float seconds = stepSeconds * (curved ? Mathf.Clamp(street.Length / Mathf.Max(0.01f, Vector3.Distance(from, target)), 1f, 1.6f) : 1f);
            bool stepped = false;
            // t never reaches 1 inside the loop, so the exact end pose is set after it.
            for (float t = 0; t < 1f; t += Time.deltaTime / seconds)
            {
                float e = Mathf.SmoothStep(0, 1, t);
                Vector3 at = curved ? street.Evaluate(e, originNode) + Vector3.up * 0.04f : Vector3.Lerp(from, target, e);
                // On a curve seen mostly head-on, facing follows the local tangent, sampled 0.05
                // to each side of e.
                if (curved && Mathf.Abs(dx) <= 0.01f)
                {
                    float localDx = Vector3.Dot(street.Evaluate(Mathf.Min(1f, e + 0.05f), originNode) - street.Evaluate(Mathf.Max(0f, e - 0.05f), originNode), worldCamera.transform.right);
                    if (Mathf.Abs(localDx) > 0.02f) facing = localDx < 0f ? -1f : 1f;
                }
                // The hop is a sine arc peaking at 0.11 units at t = 0.5 and returning to 0.
                player.position = at + Vector3.up * (Mathf.Sin(t * Mathf.PI) * 0.11f);
                // The step shake fires once, when t first passes 0.82.
                if (!stepped && t > 0.82f) { stepped = true; CameraShake.Kick(worldCamera, stepShake, 0.12f); }
                // Three Gaussian bumps: a squash at the start, a stretch mid-step and a squash at
                // landing. With squash 0.12 at t = 0.45, the other bumps are near zero, so s ≈ 1 +
                // 0.12 × 0.6 = 1.072.
                float s = 1f + squash * (-0.7f * Bump(t, 0.08f) + 0.6f * Bump(t, 0.45f) - 0.8f * Bump(t, 0.92f));
                // Dividing x by sqrt(s) roughly keeps the area constant; s is floored at 0.5
                // before the square root.
                if (card) card.artwork.transform.localScale = new Vector3(facing / Mathf.Sqrt(Mathf.Max(0.5f, s)), s, 1f);
                yield return null;
            }
            if (card) card.artwork.transform.localScale = new Vector3(facing, 1f, 1f);
            if (legs) legs.Walking = false;
            player.position = target;
            moving = false;
            walk = null;
            if (sounds) sounds.PlayArrival(step.events, step.to);
            Refresh();
            SaveState();
        }

        // shake the camera once when the keeper stops after walking
        void CheckStop()
        {
            // Does nothing unless a step happened since the last stop and controller.Walking is
            // false.
            if (!walkedSinceStop || controller.Walking)
                return;
            walkedSinceStop = false;
            CameraShake.Kick(worldCamera, stopShake, 0.22f);
        }
        /// <summary>
        /// Gaussian of width 0.12: 1 at center, about 0.37 at center ± 0.12.
        /// </summary>
        static float Bump(float t, float center) { float d = (t - center) / 0.12f; return Mathf.Exp(-d * d); }

        void Refresh()
        {
            // Skipped during a scene load or before a board and state exist.
            if (loadingScene || !board || controller.State == null) return;
            foreach (var node in board.nodes) node.Refresh(controller);
            fireText.text = controller.Percent ? $"ОГОНЬ  {controller.State.flame}%"
                                               : $"ОГОНЬ  {controller.State.flame} / {controller.Torch}";
            lampsText.text = $"ФОНАРИ  {controller.State.LitCount} / {controller.Map.LampCount}";
            fireFill.fillAmount = controller.FlameFrac;
            // The bar is shown both through fillAmount and through x scale.
            fireFill.rectTransform.localScale = new Vector3(controller.FlameFrac, 1f, 1f);
            undoText.text = $"↶  Шаг назад   {controller.UndosLeft}";
            hintText.text = controller.HintsLimited ? $"Подсказка   осталось {controller.HintsLeft}" : $"Подсказка   −{controller.Rules.hintCost} огня";
            undoButton.interactable = controller.CanUndo;
            hintButton.interactable = controller.CanHint;
            // The result panel shows for any status other than Playing; the text picks a win or a
            // burned-out message.
            resultPanel.SetActive(controller.Status != GameStatus.Playing);
            if (controller.Status != GameStatus.Playing)
                resultText.text = controller.Status == GameStatus.Won
                    ? $"НОЧЬ СПАСЕНА\nВсе фонари горят  ·  осталось огня: {controller.State.flame}"
                    : "ОГОНЬ ПОГАС\nМожно отменить ход или начать заново";
        }

        void Update()
        {
            if (loadingScene) return;
            // The camera is reframed every frame so window resizes are followed.
            if (board) { worldCamera.aspect = Screen.width / (float)Mathf.Max(1, Screen.height); board.Frame(worldCamera); }
            if (flame)
            {
                Vector2 breath = FlameDance.Scale(Time.time);
                flame.localScale = Vector3.Scale(flameScale, new Vector3(breath.x, breath.y, 1f));
                // The flame object is hidden once the flame value reaches 0.
                flame.gameObject.SetActive(controller.State != null && controller.State.flame > 0);
                if (flameFx) flameFx.charge = controller.FlameFrac;
                var flameRenderer = flame.GetComponent<SpriteRenderer>();
                if (flameRenderer && player)
                    flameRenderer.sortingOrder = player.GetComponent<PerspectiveStandee>().artwork.sortingOrder + 1;
            }
            if (!board || controller.State == null) return;

            // While the HUD is paused or changing menus, hover is cleared and all input ignored.
            if (artistHud && (artistHud.IsPaused || artistHud.MenuTransitioning))
            {
                controller.SetHover(-1);
                return;
            }

            if (Keyboard.current != null)
            {
                if (Keyboard.current.rKey.wasPressedThisFrame)
                {
                    if (artistHud) artistHud.Restart(); else controller.Restart();
                }
                if (Keyboard.current.uKey.wasPressedThisFrame || Keyboard.current.zKey.wasPressedThisFrame)
                {
                    if (artistHud) artistHud.Undo(); else controller.Undo();
                }
                if (Keyboard.current.hKey.wasPressedThisFrame)
                {
                    if (artistHud) artistHud.Hint(); else controller.ShowHint();
                }
                // N only advances after a win.
                if (Keyboard.current.nKey.wasPressedThisFrame && controller.Status == GameStatus.Won)
                {
                    if (artistHud) artistHud.Next(); else Next();
                }
            }
            // No hover or clicks while a walk plays.
            if (Mouse.current == null || moving) return;
            if (EventSystem.current && EventSystem.current.IsPointerOverGameObject())
            { controller.SetHover(-1); return; }

            Vector2 pointer = Mouse.current.position.ReadValue();
            // The pick radius is 48 px at 1080 screen height, scaled: at 720 it is 32 px. The
            // nearest node inside it wins, and on a tie the first stays.
            int best = -1; float bestDistance = 48f * (Screen.height / 1080f);
            foreach (var node in board.nodes)
            {
                Vector2 screen = worldCamera.WorldToScreenPoint(node.transform.position);
                float d = Vector2.Distance(pointer, screen);
                if (d < bestDistance) { bestDistance = d; best = node.index; }
            }
            controller.SetHover(best);
            // A click only counts on a hovered node; clicks on empty space do nothing.
            if (best >= 0 && Mouse.current.leftButton.wasPressedThisFrame)
            {
                Audit($"POINTER click node={best}");
                controller.MoveTo(best);
            }
        }

        void Finished(GameStatus status)
        {
            // Gives the stop shake right away when the night ends.
            CheckStop();
            Audit($"FINISHED {status}: moves={controller.State.moves}, flame={controller.State.flame}, lamps={controller.State.LitCount}/{controller.Map.LampCount}, fog={fog.IsActive}");
            SaveState();
            // A screenshot is taken only for wins, and only when auditing.
            if (status == GameStatus.Won && auditDir != null) StartCoroutine(CaptureWin());
        }
        IEnumerator CaptureWin()
        {
            // Waits 0.4 s, then for the frame's end so the capture has a rendered frame.
            yield return new WaitForSeconds(0.4f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(auditDir, $"Night{controller.LevelIndex + 1:00}_Won.png"));
        }

        /// <summary>
        /// Public fields only, as JsonUtility serializes them.
        /// </summary>
        [System.Serializable] sealed class Snapshot
        {
            public int level;
            public int moves, flame, torch, lamps, totalLamps;
            public string status;
            public bool fogActive;
            public int[] visited;
            public int[] optimalRoute;
            public Vector2[] nodeScreenPositions;
        }

        void Audit(string message)
        {
            Debug.Log("[PerspectiveLevels] " + message);
            if (auditDir == null) return;
            // Each entry gets an ISO-8601 UTC timestamp; the whole log file is rewritten on each
            // call.
            audit.Add(System.DateTime.UtcNow.ToString("O") + " " + message);
            System.IO.File.WriteAllLines(System.IO.Path.Combine(auditDir, "playthrough.log"), audit);
        }

        void SaveState()
        {
            if (auditDir == null || controller.State == null || !board) return;
            // The optimal route is solved from the map's start on every save, whatever the current
            // progress.
            var optimal = Solver.SolveOptimal(controller.Map, controller.Rules, controller.Map.start, 0UL, 0UL, 0UL);
            var snap = new Snapshot
            {
                level = controller.LevelIndex + 1, moves = controller.State.moves, flame = controller.State.flame,
                torch = controller.Torch, lamps = controller.State.LitCount, totalLamps = controller.Map.LampCount,
                status = controller.Status.ToString(), fogActive = fog.IsActive,
                visited = visited.ToArray(), optimalRoute = optimal.path.ToArray(),
                nodeScreenPositions = board.nodes.Select(n => (Vector2)worldCamera.WorldToScreenPoint(n.transform.position)).ToArray()
            };
            // One file per night, overwritten by each save.
            System.IO.File.WriteAllText(System.IO.Path.Combine(auditDir, $"Night{snap.level:00}_state.json"), JsonUtility.ToJson(snap, true));
        }

        /// <summary>
        /// The guard handles a controller destroyed first. viewBusy is cleared so the controller no
        /// longer calls into this view.
        /// </summary>
        void OnDestroy()
        {
            if (!controller) return;
            controller.LevelLoaded -= Load;
            controller.StateChanged -= Refresh;
            controller.HintChanged -= Refresh;
            controller.HoverChanged -= Refresh;
            controller.Stepped -= Step;
            controller.StateChanged -= CheckStop;
            controller.Undone -= Snap;
            controller.Restarted -= Snap;
            controller.Finished -= Finished;
            controller.viewBusy = null;
        }
    }
}
