/*
 * Runs one night (level) of a campaign and reports every change through events, without touching
 * any rendering. Play loads a level, builds a HexMap and runs the solver for a reference route
 * that sets Optimum, Required and Torch; it then stores an initial GameState that ResetRun clones.
 * MoveTo turns a clicked node into a path, and the Walk coroutine applies GameRules.Step one node
 * at a time. Between steps it waits on viewBusy, and it calls Finish on a win or burn-out. Undo
 * restores the state saved before each walk, Restart returns to the initial state, and ShowHint
 * runs the solver from the current state. Coroutines are kept in fields so StopAllRoutines can
 * cancel them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Solnorel
{
    /// <summary>
    /// Логика ночи: загрузка из кампании, ход к клетке, шаг за шагом, проигрыш-откат,
    /// победа-финиш, повтор, подсказка. Вью слушает события и рисует — логика про графику
    /// не знает.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class GameController : MonoBehaviour
    {
        [Header("Данные")]
        public Campaign campaign;
        public VisualTheme theme;
        public GameTexts texts;
        [Tooltip("Открыть сразу все ночи (для теста).")]
        public bool unlockAll;

        /// <summary>
        /// Вью занято отыгрышем шага: поход ждёт, пока функция возвращает true
        /// (не дольше maxStepWait).
        /// </summary>
        public Func<bool> viewBusy;

        /// <summary>
        /// The pause is added only between steps, never after the last one.
        /// </summary>
        [Header("Темп")]
        [Tooltip("Дополнительная пауза между шагами при ходьбе по пути (сек). Сам шаг длится, " +
                 "пока идёт анимация фонарщика.")]
        public float stepInterval = 0.02f;

        /// <summary>
        /// Caps the viewBusy polling in Walk. A view that keeps reporting busy delays each step by
        /// at most this many seconds plus a frame.
        /// </summary>
        [Tooltip("Страховка: дольше этого шаг не ждёт анимацию (сек).")]
        public float maxStepWait = 3f;

        /// <summary>
        /// Seconds from Finish until ResultVisible is set after a win.
        /// </summary>
        public float resultDelayWon = 0.9f;
        [Tooltip("Задержка окна поражения — успевает погаснуть экран.")]
        public float resultDelayLost = 2.3f;

        [Header("Старт")]
        public bool startOnJournal = true;

        /// <summary>
        /// Start-of-night state built in Play; ResetRun gives the run a clone of it, and Restart
        /// needs it to be non-null.
        /// </summary>
        GameState initial;
        /// <summary>
        /// Null until the first Play, so Rules falls back to the campaign rules or the defaults.
        /// </summary>
        GameRulesConfig levelRules;       // правила кампании, применённые к уровню
        /// <summary>
        /// Coroutine handles stay null when idle, so they can be stopped selectively
        /// (StopAllRoutines, Undo, ShowHint).
        /// </summary>
        Coroutine walkRoutine;
        Coroutine hintRoutine;
        Coroutine resultRoutine;

        // ---------------- Состояние ----------------

        public GameScreen Screen { get; private set; }
        /// <summary>
        /// -1 means no night has been loaded yet.
        /// </summary>
        public int LevelIndex { get; private set; } = -1;
        public LevelData Level { get; private set; }
        public HexMap Map { get; private set; }
        public GameState State { get; private set; }
        public GameStatus Status { get; private set; }

        public int Optimum { get; private set; }       // минимальный расход эталонного маршрута
        public int Required { get; private set; }      // нужный запас огня
        public int Torch { get; private set; }         // полный фонарь ночи
        /// <summary>
        /// Refilled from Rules.undosPerNight by ResetRun and decremented by each Undo.
        /// </summary>
        public int UndosLeft { get; private set; }
        /// <summary>
        /// Hints used this run; feeds HintsLeft and Stars.
        /// </summary>
        public int Hints { get; private set; }
        /// <summary>
        /// True for the whole Walk coroutine; it blocks moves, undo and hints.
        /// </summary>
        public bool Walking { get; private set; }
        public bool ResultVisible { get; private set; }

        /// <summary>
        /// Solver route shown as a hint; cleared on a move, undo, finish, restart or when the hint
        /// timer runs out.
        /// </summary>
        public List<int> HintPath { get; } = new List<int>();

        /// <summary>
        /// -1 means the pointer is over no cell.
        /// </summary>
        public int HoverNode { get; private set; } = -1;
        public List<int> HoverPath { get; } = new List<int>();
        /// <summary>
        /// GameRules.PathCost of HoverPath, or 0 when there is no preview.
        /// </summary>
        public int HoverCost { get; private set; }

        /// <summary>Правила ночи (иначе — кампании, иначе — по умолчанию).</summary>
        public GameRulesConfig Rules
            => levelRules ?? (campaign != null ? campaign.rules : DefaultRules);

        public bool Percent => Rules.percent;
        /// <summary>
        /// A shared fallback used when there is neither a campaign nor per-level rules.
        /// </summary>
        static readonly GameRulesConfig DefaultRules = new GameRulesConfig();

        /// <summary>Доля полного огня (для полоски огня).</summary>
        public float FlameFrac => Torch > 0 && State != null
            ? Mathf.Clamp01((float)State.flame / Torch) : 0f;

        /// <summary>
        /// States saved before each walk, newest on top; ResetRun clears it.
        /// </summary>
        readonly Stack<GameState> history = new Stack<GameState>();

        /// <summary>
        /// Needs both a saved state and an undo left. Undo checks these itself and denies
        /// otherwise.
        /// </summary>
        public bool CanUndo => history.Count > 0 && UndosLeft > 0 && !Walking;
        /// <summary>
        /// A zero or negative hintsPerNight means unlimited, reported as int.MaxValue. With 3 per
        /// night and 1 used, 2 remain.
        /// </summary>
        public int HintsLeft => Rules.hintsPerNight <= 0
            ? int.MaxValue : Mathf.Max(0, Rules.hintsPerNight - Hints);
        public bool HintsLimited => Rules.hintsPerNight > 0;

        /// <summary>
        /// A paid hint must leave flame above zero, so with hintCost 2 the flame must be at least
        /// 3; a free hint only needs some flame.
        /// </summary>
        public bool CanHint =>
            Screen == GameScreen.Play && Status == GameStatus.Playing && !Walking &&
            State != null && HintsLeft > 0 &&
            (Rules.hintCost > 0 ? State.flame > Rules.hintCost : State.flame > 0);

        /// <summary>
        /// The allowance passed to GameRules.Stars is Torch - Optimum under percent rules (maxFire
        /// 100, optimum 60 gives 40), otherwise the level's slack.
        /// </summary>
        public int Stars => State == null ? 0
            : GameRules.Stars(State.spent, Optimum,
                Percent ? Mathf.Max(0, Torch - Optimum)
                        : Level != null ? Level.slack : 0, Hints);
        public int LevelCount => campaign != null ? campaign.Count : 0;
        public bool IsLastLevel => LevelIndex >= LevelCount - 1;

        // ---------------- События ----------------

        public event Action ScreenChanged;
        public event Action LevelLoaded;
        public event Action StateChanged;
        /// <summary>
        /// Raised once for each applied step, before the walk waits for the view.
        /// </summary>
        public event Action<StepInfo> Stepped;
        public event Action Denied;
        public event Action HintChanged;
        public event Action HoverChanged;
        public event Action ProgressChanged;
        public event Action<GameStatus> Finished;
        public event Action ResultChanged;
        public event Action Undone;
        public event Action Restarted;
        /// <summary>
        /// Arguments are the node, the text and the tone of a floating label.
        /// </summary>
        public event Action<int, string, FloaterTone> Floater;
        public event Action Clicked;

        /// <summary>
        /// Lazily creates a blank GameTexts when none is assigned, so the text formatting always
        /// has an object.
        /// </summary>
        GameTexts Texts
        {
            get
            {
                if (texts == null) texts = ScriptableObject.CreateInstance<GameTexts>();
                return texts;
            }
        }

        // ---------------- Жизненный цикл ----------------

        void Start()
        {
            // Without any nights nothing is loaded, and Screen keeps its default.
            if (campaign == null || campaign.Count == 0)
            {
                Debug.LogError("[Фонарщик] В GameController не задана кампания.", this);
                return;
            }
            // По умолчанию сначала журнал; иначе сразу первая непройденная ночь.
            if (startOnJournal) ShowJournal();
            else Play(FirstUnfinished());
        }

        // ---------------- Экраны ----------------

        public void ShowJournal()
        {
            // Cancels walk, hint and result timers so none of them fires while the journal is
            // shown; Status and State are kept.
            StopAllRoutines();
            Screen = GameScreen.Journal;
            Clicked?.Invoke();
            ScreenChanged?.Invoke();
        }

        public bool IsUnlocked(int index)
        {
            if (!campaign || index < 0 || index >= campaign.Count) return false;
            // Кампания ночей после учебника закрыта, пока учебник не пройден;
            // иначе — обычное правило открытия.
            var first = campaign.Get(0);
            // A campaign whose first level id starts with this prefix is the night campaign that
            // follows the tutorial, and stays locked until the tutorial flow is finished.
            if (first && first.id != null && first.id.StartsWith("perspective-night",
                    StringComparison.Ordinal) && !Solnorel.Features.TutorialFlow.Completed)
                return false;
            // Otherwise ProgressStore's unlock rule decides.
            return ProgressStore.CanPlay(campaign, index);
        }

        /// <summary>Первая непройденная ночь (или первая).</summary>
        public int FirstUnfinished()
        {
            // A night counts as unfinished when ProgressStore has no record for it; if every night
            // has one, the first night is returned.
            for (int i = 0; i < LevelCount; i++)
                if (ProgressStore.Get(campaign.Get(i)) == null) return i;
            return 0;
        }

        /// <summary>Продолжить из журнала: первая непройденная ночь.</summary>
        public void PlayContinue() => Play(FirstUnfinished());

        public void Play(int index)
        {
            if (campaign == null || campaign.Count == 0) return;
            // An out-of-range index is clamped before the unlock check; for example, 99 with 10
            // nights becomes 9.
            index = Mathf.Clamp(index, 0, campaign.Count - 1);
            if (!IsUnlocked(index)) { Deny(); return; }

            StopAllRoutines();
            LevelIndex = index;
            Level = campaign.Get(index);
            // Must come before any use of Rules below, which from here on returns these per-level
            // rules.
            levelRules = (campaign.rules ?? DefaultRules).ForLevel(Level);
            Map = new HexMap(Level.map, Rules);

            // Эталонный прогон — как будто мы на старте: даёт оптимум и нужный пробег.
            RouteResult best = Solver.SolveOptimal(Map, Rules, Map.start, 0, 0, 0);
            // On an unsolvable map both Required and Optimum fall back to fallbackTorch. Torch is
            // maxFire under percent rules, otherwise Required plus slack: Required 12 with slack 3
            // gives 15.
            Required = best.found ? best.required : Rules.fallbackTorch;
            Optimum = best.found ? best.cost : Required;
            Torch = Rules.percent ? Rules.maxFire : Required + Level.slack;
            if (!best.found)
                Debug.LogWarning($"[Фонарщик] Ночь «{Level.title}» нельзя пройти — проверьте карту.", Level);

            // Trail starts holding only the start node.
            initial = new GameState
            {
                pos = Map.start,
                flame = Torch,
                trail = new List<int> { Map.start },
            };

            Screen = GameScreen.Play;
            // State is reset before the events fire, so listeners read the new night's values.
            ResetRun();
            Clicked?.Invoke();
            ScreenChanged?.Invoke();
            LevelLoaded?.Invoke();
            StateChanged?.Invoke();
            HoverChanged?.Invoke();
        }

        public void PlayNext()
        {
            // Does nothing on the last night.
            if (!IsLastLevel) Play(LevelIndex + 1);
        }

        void ResetRun()
        {
            history.Clear();
            // A clone keeps `initial` itself untouched for later restarts.
            State = initial.Clone();
            Status = GameStatus.Playing;
            UndosLeft = Rules.undosPerNight;
            Hints = 0;
            HintPath.Clear();
            ResultVisible = false;
            HoverNode = -1;
            HoverPath.Clear();
        }

        /// <summary>
        /// Walking is reset here because a stopped Walk coroutine never reaches its own reset.
        /// </summary>
        void StopAllRoutines()
        {
            if (walkRoutine != null) StopCoroutine(walkRoutine);
            if (hintRoutine != null) StopCoroutine(hintRoutine);
            if (resultRoutine != null) StopCoroutine(resultRoutine);
            walkRoutine = hintRoutine = resultRoutine = null;
            Walking = false;
        }

        // ---------------- Ход ----------------

        public bool CanStepTo(int node)
            => Status == GameStatus.Playing && State != null && GameRules.CanStep(Map, State, node);

        /// <summary>Клик по клетке: идём к выбранной по кратчайшему пути.</summary>
        public void MoveTo(int node)
        {
            // Clicks are ignored outside play, after the night ends, during a walk, or on the
            // current cell.
            if (Screen != GameScreen.Play || Status != GameStatus.Playing || Walking || State == null) return;
            if (node < 0 || node == State.pos) return;

            List<int> path;
            // A neighbour becomes a one-step path without a block check; if the step is illegal,
            // Walk's first Step fails and Deny fires.
            if (Map.AreNeighbors(State.pos, node))
                path = new List<int> { node };
            else
                path = Solver.ShortestWalk(Map, State, State.pos, node);

            // A null or empty path means the target cannot be reached.
            if (path == null || path.Count == 0) { Deny(); return; }

            HintPath.Clear();          // подсказка живёт до хода
            HintChanged?.Invoke();
            walkRoutine = StartCoroutine(Walk(path));
        }

        IEnumerator Walk(List<int> path)
        {
            // В историю кладём состояние ДО похода: отмена — к выбору пути.
            GameState before = State;
            // Pushed before any step, so a single Undo reverts the whole walk.
            history.Push(before);

            Walking = true;
            for (int i = 0; i < path.Count; i++)
            {
                // Each step is computed from the state produced by the previous step.
                StepResult res = GameRules.Step(Map, Rules, State, path[i]);
                if (!res.ok)      // шаг невозможен — поход обрывается
                {
                    // When the first step fails nothing has changed, so the saved state is removed
                    // and the move is denied. A later failure keeps the entry because earlier
                    // steps were applied.
                    if (i == 0) { history.Pop(); Deny(); }
                    break;
                }

                // Read before State is replaced so StepInfo carries the cell being left.
                int fromNode = State.pos;
                State = res.next;
                Stepped?.Invoke(new StepInfo
                {
                    from = fromNode, to = path[i],
                    events = res.events, raisedBridge = res.raisedBridge, gain = res.gain,
                });
                StateChanged?.Invoke();

                // Пока вью играет шаг, поход ждёт его.
                float waited = 0f;
                // One frame passes before polling, so the view can react to Stepped and report
                // itself busy.
                yield return null;
                while (viewBusy != null && viewBusy() && waited < maxStepWait)
                {
                    waited += Time.deltaTime;
                    yield return null;
                }

                // События шага — прямо вслед: всплывашка к шагу, не в конец пути.
                EmitFloaters(path[i], res);

                RefreshHover();
                HoverChanged?.Invoke();

                // Ends the walk at once on a win or burn-out, even if path nodes remain.
                if (res.status != GameStatus.Playing)   // потух или победа — стоп
                {
                    Walking = false;
                    walkRoutine = null;
                    Finish(res.status);
                    yield break;
                }

                // No pause after the final step.
                if (i < path.Count - 1 && stepInterval > 0f)
                    yield return new WaitForSeconds(stepInterval);
            }

            // Normal end of the path: clears the walk flag, then refreshes the hover preview and
            // notifies listeners.
            Walking = false;
            walkRoutine = null;
            RefreshHover();
            HoverChanged?.Invoke();
            StateChanged?.Invoke();
        }

        void EmitFloaters(int node, StepResult res)
        {
            // Vent and brazier gains share one label, shown only when gain is positive. Under
            // percent rules it uses Rules.Fire, otherwise the floatVent template with its "gain"
            // placeholder.
            if ((res.events & (StepEvents.Vent | StepEvents.Brazier)) != 0)
            {
                string gain = Percent
                    ? "+" + Rules.Fire(res.gain)
                    : GameTexts.Format(Texts.floatVent, "gain", res.gain);
                if (res.gain > 0)
                    Floater?.Invoke(node, gain, FloaterTone.Gas);
            }

            // A failed storm check shows the fire needed, formatted by Rules.Fire.
            if ((res.events & StepEvents.StormFailed) != 0)
                Floater?.Invoke(node, "нужно " + Rules.Fire(Rules.StormFire), FloaterTone.Cool);
        }

        void Finish(GameStatus status)
        {
            Status = status;
            HintPath.Clear();

            // Progress is recorded only on a win, with spent clamped at 0; ProgressChanged fires
            // only when RecordWin returns true.
            if (status == GameStatus.Won &&
                ProgressStore.RecordWin(Level, Stars, State.moves, Mathf.Max(0, State.spent)))
                ProgressChanged?.Invoke();

            Finished?.Invoke(status);
            StateChanged?.Invoke();

            // Появление окна — после отыгрыша финального хода/затухания свечи.
            resultRoutine = StartCoroutine(ShowResultLater(
                status == GameStatus.Won ? resultDelayWon : resultDelayLost));
        }

        IEnumerator ShowResultLater(float delay)
        {
            yield return new WaitForSeconds(delay);
            ResultVisible = true;
            resultRoutine = null;
            ResultChanged?.Invoke();
        }

        // ---------------- Отмена / повтор ----------------

        public void Undo()
        {
            if (Screen != GameScreen.Play || Walking) return;
            if (history.Count == 0 || UndosLeft <= 0) { Deny(); return; }

            // A pending result window is cancelled, so undoing right after a loss or win returns
            // straight to play.
            if (resultRoutine != null) { StopCoroutine(resultRoutine); resultRoutine = null; }

            // Restores the state from before the last walk and sets Status back to Playing,
            // reopening a finished night.
            State = history.Pop();
            Status = GameStatus.Playing;
            UndosLeft--;
            ResultVisible = false;
            HintPath.Clear();
            RefreshHover();

            Undone?.Invoke();
            ResultChanged?.Invoke();
            HintChanged?.Invoke();
            StateChanged?.Invoke();
        }

        public void Restart()
        {
            // Ignored before any night has been loaded, because `initial` is still null.
            if (Screen != GameScreen.Play || initial == null) return;
            StopAllRoutines();
            // Restart does not spend undos; ResetRun refills them.
            ResetRun();

            Clicked?.Invoke();
            Restarted?.Invoke();
            ResultChanged?.Invoke();
            HintChanged?.Invoke();
            StateChanged?.Invoke();
            HoverChanged?.Invoke();
        }

        // ---------------- Подсказка ----------------

        public void ShowHint()
        {
            if (Screen != GameScreen.Play || Status != GameStatus.Playing || Walking) return;
            if (!CanHint) { Deny(); return; }

            // Percent rules search from the full current state with SolveFrom. Otherwise
            // SolveOptimal starts from the position and the lit, vent and raised masks only.
            RouteResult route = Percent
                ? Solver.SolveFrom(Map, Rules, State)
                : Solver.SolveOptimal(Map, Rules, State.pos, State.lit, State.vents, State.raised);
            // No route or an empty route means there is no hint, and nothing is charged.
            if (!route.found || route.path.Count == 0) { Deny(); return; }

            // Платная подсказка сразу списывает огонь.
            if (Rules.hintCost > 0)
            {
                // The cost is taken from a clone, so the previous state object is left as it was.
                var paid = State.Clone();
                paid.flame -= Rules.hintCost;
                State = paid;
            }

            Hints++;
            HintPath.Clear();
            HintPath.AddRange(route.path);

            // Прежний таймер не дожидаем: повторное нажатие перезапускает его —
            // старый не должен обрезать новую подсказку.
            if (hintRoutine != null) StopCoroutine(hintRoutine);
            // The hint lasts Rules.hintSeconds after the latest press.
            hintRoutine = StartCoroutine(ClearHintLater());

            HintChanged?.Invoke();
            StateChanged?.Invoke();
        }

        IEnumerator ClearHintLater()
        {
            yield return new WaitForSeconds(Rules.hintSeconds);
            HintPath.Clear();
            hintRoutine = null;
            HintChanged?.Invoke();
        }

        // ---------------- Прочее ----------------

        public void Deny() => Denied?.Invoke();

        /// <summary>Разовый сигнал клика.</summary>
        public void Click() => Clicked?.Invoke();

        /// <summary>Наведение на клетку: пересчитывает превью пути до неё.</summary>
        public void SetHover(int node)
        {
            // Repeated hovers over the same cell skip the path search.
            if (node == HoverNode) return;
            HoverNode = node;
            RefreshHover();
            HoverChanged?.Invoke();
        }

        void RefreshHover()
        {
            HoverPath.Clear();
            HoverCost = 0;
            if (HoverNode < 0 || State == null || Status != GameStatus.Playing || Map == null) return;
            if (HoverNode == State.pos) return;

            // A legal direct step previews just that cell; otherwise a walk path is searched.
            if (GameRules.CanStep(Map, State, HoverNode))
                HoverPath.Add(HoverNode);
            else
            {
                var path = Solver.ShortestWalk(Map, State, State.pos, HoverNode);
                // ShortestWalk excludes the start cell, so a one-cell result is a neighbour that
                // CanStep already rejected; it is not shown.
                if (path != null && path.Count > 1) HoverPath.AddRange(path);
            }

            // The preview cost is computed from the current state along the previewed cells.
            if (HoverPath.Count > 0)
                HoverCost = GameRules.PathCost(Map, Rules, State, HoverPath);
        }

        public void ClearProgress()
        {
            // Clears the whole campaign's saved progress and notifies listeners; the running night
            // itself is left as it is.
            ProgressStore.Clear(campaign);
            ProgressChanged?.Invoke();
        }

        /// <summary>Можно ли сейчас шагнуть на клетку.</summary>
        public bool IsReachable(int node)
            => Status == GameStatus.Playing && !Walking && State != null && GameRules.CanStep(Map, State, node);
    }
}
