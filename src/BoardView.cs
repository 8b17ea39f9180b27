/*
 * Turns GameController events into visuals and feeds nothing back except the busy flag. On level
 * load it picks or builds a LevelView, places the player, snaps lamps, vents and bridges to the
 * current state, and can play an intro wave. Steps go into a queue that one coroutine works
 * through, walking the player, raising bridges mid-walk and lighting lamps on arrival; while that
 * queue runs, IsBusy, handed to the controller as viewBusy, reports true. Undo, restart and new
 * levels first call StopAnimations, so half-played effects are cut and scales restored before the
 * instant state apply. Markers are rebuilt from pools on every refresh; pools only grow, and
 * unused entries are deactivated.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Solnorel
{
	/// <summary>
	/// Визуализация ночи: строит вид, ведёт фонарщика, поднимает мост по ходу
	/// шага и зажигает фонари по прибытии. Своей игровой логики нет — только
	/// показывает события контроллера и сообщает ему, занят ли анимацией.
	/// </summary>
	public class BoardView : MonoBehaviour
	{
		/// <summary>
		/// If left unassigned, OnEnable looks one up in the scene; when none is found, no events
		/// are subscribed and the view stays idle.
		/// </summary>
		public GameController controller;
		/// <summary>
		/// Falls back to the controller's theme in OnEnable; it supplies the player, floater,
		/// marker, bubble and dot prefabs, and every use checks it for null.
		/// </summary>
		public VisualTheme theme;
		public CameraRig cameraRig;
		public Sfx sfx;
		[Tooltip("Куда ставится вид ночи. Пусто — этот объект. Вид ночи, лежащий здесь в сцене, используется вместо префаба (удобно для правки).")]
		public Transform levelRoot;
		/// <summary>Искры по всему экрану при победе (необязательно).</summary>
		[Tooltip("Искры по всему экрану при победе (необязательно).")]
		public ParticleSystem winEmbers;
		[Header("Тряска камеры")]
		[Range(0f, 1f)] public float bridgeShake = 1f;
		/// <summary>
		/// Strength passed to cameraRig.Shake when a step lights a big horn.
		/// </summary>
		[Range(0f, 1f)] public float grandShake = 0.25f;
		/// <summary>
		/// Strength passed to cameraRig.Shake when the controller rejects a move.
		/// </summary>
		[Range(0f, 1f)] public float denyShake = 0.12f;
		[Range(0f, 1f)] public float lostShake = 0.3f;

		[Header("Подсветка")]
		[Tooltip("Расстояние между точками пути, юниты.")]
		public float pathDotSpacing = 0.22f;
		/// <summary>
		/// Dots of the path under the cursor use this colour; hint dots use hintDotColor, so the
		/// two paths stay apart.
		/// </summary>
		public Color hoverDotColor = new Color(0.96f, 0.93f, 1f, 0.95f);
		public Color hintDotColor = new Color(0.92f, 0.26f, 0.3f, 0.95f);
		/// <summary>Радиус попадания клика вокруг центра клетки (в размерах клетки).</summary>
		[Tooltip("Радиус попадания клика вокруг центра клетки (в размерах клетки).")]
		public float pickRadius = 0.7f;

		/// <summary>Мост поднимается, когда фонарщик прошёл эту долю улицы.</summary>
		[Tooltip("Мост поднимается, когда фонарщик прошёл эту долю улицы.")]
		[Range(0f, 1f)] public float bridgeRaiseAt = 0.35f;

		[Header("Анимации")]
		/// <summary>Дома и фонари выпрыгивают волной от фонарщика при открытии ночи.</summary>
		[Tooltip("Дома и фонари выпрыгивают волной от фонарщика при открытии ночи.")]
		public bool introWave = true;
		/// <summary>Скорость волны, юниты в секунду.</summary>
		[Tooltip("Скорость волны, юниты в секунду.")]
		public float introSpeed = 9f;
		/// <summary>Наезд камеры при зажжении фонаря / большого рожка / победе.</summary>
		[Tooltip("Наезд камеры при зажжении фонаря / большого рожка / победе.")]
		public float punchLamp = 0.025f, punchGrand = 0.05f, punchWin = 0.07f;

		/// <summary>
		/// Reach halos, reused in order across refreshes; Place grows the list on demand and it
		/// never shrinks, so surplus entries are only deactivated.
		/// </summary>
		readonly List<GameObject> reachPool = new List<GameObject>();
		readonly List<GameObject> hintPool = new List<GameObject>();
		/// <summary>
		/// Holds the SpriteRenderer found in each pathDot instance; a slot can be null when the
		/// prefab has none, and such slots are counted but skipped.
		/// </summary>
		readonly List<SpriteRenderer> dotPool = new List<SpriteRenderer>();
		/// <summary>
		/// Steps that arrive while an earlier one is still animating wait here; IsBusy counts them,
		/// so the controller sees the view as busy until the queue is empty.
		/// </summary>
		readonly Queue<StepInfo> pending = new Queue<StepInfo>();

		/// <summary>
		/// Created in Awake under this object, not under any LevelView, so destroying an old view
		/// leaves markers and floaters in place.
		/// </summary>
		Transform markersRoot;
		GameObject hoverMarker;
		CostBubble bubble;
		bool animating;
		/// <summary>
		/// True only until the first level load; passed to cameraRig.Focus once and then cleared.
		/// </summary>
		bool firstFocus = true;
		/// <summary>
		/// Non-null while ProcessQueue runs; OnStepped checks it so only one queue runner exists.
		/// </summary>
		Coroutine queueRoutine;
		/// <summary>
		/// Original local scale of each intro item, recorded the first time it is seen; while the
		/// same view is reused a second intro does not capture an already zeroed scale.
		/// StopAnimations restores these values.
		/// </summary>
		readonly Dictionary<Transform, Vector3> introBase = new Dictionary<Transform, Vector3>();

		/// <summary>Вид текущей ночи.</summary>
		public LevelView View { get; private set; }
		public PlayerView Player { get; private set; }

		void Awake()
		{
			if (levelRoot == null) levelRoot = transform;
			markersRoot = new GameObject("Markers").transform;
			markersRoot.SetParent(transform, false);
		}

		void OnEnable()
		{
			if (controller == null) controller = FindFirstObjectByType<GameController>();
			if (controller == null) return;
			if (theme == null) theme = controller.theme;
			controller.LevelLoaded += OnLevelLoaded;
			controller.Stepped += OnStepped;
			controller.StateChanged += OnStateChanged;
			controller.HoverChanged += RefreshMarkers;
			controller.HintChanged += RefreshMarkers;
			controller.Undone += OnReset;
			controller.Restarted += OnReset;
			controller.Denied += OnDenied;
			controller.Finished += OnFinished;
			controller.Floater += OnFloater;
			controller.ScreenChanged += RefreshMarkers;
			// Lets the controller poll whether steps are still playing out before it carries on.
			controller.viewBusy = IsBusy;
		}

		void OnDisable()
		{
			if (controller == null) return;
			controller.LevelLoaded -= OnLevelLoaded;
			controller.Stepped -= OnStepped;
			controller.StateChanged -= OnStateChanged;
			controller.HoverChanged -= RefreshMarkers;
			controller.HintChanged -= RefreshMarkers;
			controller.Undone -= OnReset;
			controller.Restarted -= OnReset;
			controller.Denied -= OnDenied;
			controller.Finished -= OnFinished;
			controller.Floater -= OnFloater;
			controller.ScreenChanged -= RefreshMarkers;
			// Clears the hook only if it still points at this instance's IsBusy, so a different
			// view that took it over stays hooked.
			if (controller.viewBusy == IsBusy) controller.viewBusy = null;
		}

		bool IsBusy() => animating || pending.Count > 0;

		// ---------------- ВИД УРОВНЯ ----------------

		void OnLevelLoaded()
		{
			// Runs before View is replaced, so floor scales are reset on the view that was
			// animating.
			StopAnimations();
			var data = controller.Level;
			// The current view is kept if it already shows the loaded level; otherwise the stored
			// intro scales belong to other objects and are dropped.
			var preset = View != null && View.level == data ? View : null;
			if (preset == null) introBase.Clear();
			View = preset;
			// Подходящий уровню вид под корнем берём вместо префаба,
			// остальные виды прячем и удаляем.
			foreach (var lv in levelRoot.GetComponentsInChildren<LevelView>(true))
			{
				if (lv == preset) continue;
				// Includes inactive children; with no preset, the first view whose level matches
				// becomes View, and every other view is hidden at once and destroyed, since
				// Destroy takes effect only at the end of the frame.
				if (View == null && lv.level == data) View = lv;
				else { lv.gameObject.SetActive(false); Destroy(lv.gameObject); }
			}
			// Fallback order: a matching view already in the scene, then the level's own prefab,
			// then one built from the theme.
			if (View != null) View.gameObject.SetActive(true);
			else if (data.viewPrefab != null)
				View = Instantiate(data.viewPrefab, levelRoot);
			else if (theme != null)
				View = LevelViewFactory.Create(data, theme, levelRoot, null);
			if (View == null)
			{
				Debug.LogError("[Фонарщик] Нет вида ночи и темы для его сборки.", this);
				return;
			}
			// Called on every path, including a reused view.
			View.Reindex();

			// The player is created once and kept across levels; later loads only update its size
			// and position.
			if (Player == null && theme != null && theme.player != null)
				Player = Instantiate(theme.player, levelRoot);
			if (Player != null)
			{
				// World cell size: for example cellSize 1 on a view scaled -2 on x gives 2.
				Player.CellSize = View.cellSize * Mathf.Abs(View.transform.lossyScale.x);
				Player.Place(StandOf(controller.State.pos));
			}
			ApplyStateInstant();
			// Runs after the instant apply: each item is zeroed and then grows back to its stored
			// scale.
			if (introWave) StartCoroutine(Intro());

			if (cameraRig != null)
			{
				cameraRig.Focus(View.WorldFrame, firstFocus);
				firstFocus = false;
			}
			RefreshMarkers();
		}

		/// <summary>Клетка вида для узла графа.</summary>
		public CellView CellOf(int node)
		{
			// Null when there is no view or map, the node is unknown, or the view has no cell at
			// its position.
			if (View == null || controller.Map == null) return null;
			var c = controller.Map.Node(node);
			return c == null ? null : View.GetCell(c.pos);
		}

		/// <summary>
		/// Falls back to the grid position from View.CellWorld for a node without a cell, and to
		/// zero for an unknown node.
		/// </summary>
		Vector3 CenterOf(int node)
		{
			var cell = CellOf(node);
			if (cell != null) return cell.Center;
			var c = controller.Map.Node(node);
			return c == null ? Vector3.zero : View.CellWorld(c.pos);
		}

		Vector3 StandOf(int node)
		{
			var cell = CellOf(node);
			if (cell != null) return cell.StandPosition;
			var c = controller.Map.Node(node);
			return c == null ? Vector3.zero : View.StandWorld(c.pos);
		}

		/// <summary>Что под курсором: ближайший узел графа в радиусе клика
		/// или -1.</summary>
		public int NodeAt(Vector3 world)
		{
			if (View == null || controller.Map == null) return -1;
			// Search starts at the pick radius in world units, e.g. 0.7 × cell 1 × scale 1 = 0.7;
			// Vector2 distance ignores z, and the strict comparison keeps the lower index on ties.
			float best = pickRadius * View.cellSize * Mathf.Abs(View.transform.lossyScale.x);
			int node = -1;
			for (int i = 0; i < controller.Map.NodeCount; i++)
			{
				float d = Vector2.Distance(world, CenterOf(i));
				if (d < best) { best = d; node = i; }
			}
			return node;
		}

		// ---------------- СОСТОЯНИЕ -> ВИД ----------------

		/// <summary>Зажигаем/гасим по текущему состоянию сразу (без анимации).</summary>
		void ApplyStateInstant()
		{
			var map = controller.Map;
			var s = controller.State;
			if (map == null || s == null || View == null) return;
			// lampIndex, ventIndex and bridgeIndex map a node to its bit in the state sets, with
			// -1 for none.
			for (int i = 0; i < map.NodeCount; i++)
			{
				var cell = CellOf(i);
				if (cell == null) continue;
				if (cell.lamp != null)
					cell.lamp.SetLit(map.lampIndex[i] >= 0 && GameState.Has(s.lit, map.lampIndex[i]), false);
				if (cell.vent != null)
					cell.vent.SetSpent(map.ventIndex[i] >= 0 && GameState.Has(s.vents, map.ventIndex[i]), false);
				if (map.bridgeIndex[i] >= 0)
				{
					bool up = GameState.Has(s.raised, map.bridgeIndex[i]);
					if (cell.bridge != null) cell.bridge.SetRaised(up, false);
					// Links are updated even when the cell has no bridge object, so the crossing
					// still shows as blocked.
					SetBridgeLinks(cell, up, false);
				}
			}
			if (Player != null) Player.SetTorch(controller.FlameFrac, controller.Status == GameStatus.Lost);
		}

		void SetBridgeLinks(CellView bridgeCell, bool raised, bool animate)
		{
			// Catches every link that touches the bridge cell at either end.
			foreach (var l in View.Links)
				if (l != null && (l.a == bridgeCell || l.b == bridgeCell))
					l.SetBlocked(raised, animate);
		}

		// ---------------- ВОЛНА ОТКРЫТИЯ ----------------

		IEnumerator Intro()
		{
			Vector3 origin = StandOf(controller.State.pos);
			var items = new List<(Transform t, Vector3 scale, float delay)>();
			void Add(Transform t)
			{
				if (t == null) return;
				if (!introBase.TryGetValue(t, out var s)) { s = t.localScale; introBase[t] = s; }
				// Delay grows with distance from the player: 4.5 units at speed 9 start after 0.5
				// s; speed is clamped to at least 0.1.
				float delay = Vector2.Distance(origin, t.position) / Mathf.Max(0.1f, introSpeed);
				items.Add((t, s, delay));
				// Zeroed at once, so nothing shows before its turn in the wave.
				t.localScale = Vector3.zero;
			}
			if (View.decorRoot != null)
				for (int i = 0; i < View.decorRoot.childCount; i++) Add(View.decorRoot.GetChild(i));
			foreach (var c in View.Cells)
			{
				if (c == null) continue;
				if (c.lamp != null) Add(c.lamp.transform);
				if (c.floor != null) Add(c.floor.transform);
			}
			if (Player != null) StartCoroutine(Player.DropIn(origin, 3f, 0.5f));
			const float dur = 0.32f;
			float t0 = Time.time;
			bool any = true;
			// Loops until every live item has reached k >= 1; each grows over 0.32 s after its
			// delay with an EaseOutBack overshoot and ends exactly at its stored scale, e.g. delay
			// 0.5 means hidden until 0.5 s and full at 0.82 s.
			while (any)
			{
				any = false;
				foreach (var (t, s, d) in items)
				{
					if (t == null) continue;
					float k = (Time.time - t0 - d) / dur;
					if (k < 1) any = true;
					t.localScale = k <= 0 ? Vector3.zero : s * (k >= 1 ? 1f : Juice.EaseOutBack(k, 2.4f));
				}
				yield return null;
			}
		}

		// ---------------- ШАГИ ----------------

		void OnStepped(StepInfo info)
		{
			pending.Enqueue(info);
			// Starts a runner only when none is active; later steps just join the queue.
			if (queueRoutine == null) queueRoutine = StartCoroutine(ProcessQueue());
		}

		IEnumerator ProcessQueue()
		{
			while (pending.Count > 0)
			{
				// Stays true across back-to-back steps; it drops, and markers return, only once
				// the queue is drained.
				animating = true;
				// Unity runs the nested enumerator as a sub-coroutine and waits for it to finish.
				yield return AnimateStep(pending.Dequeue());
			}
			animating = false;
			queueRoutine = null;
			RefreshMarkers();
		}

		IEnumerator AnimateStep(StepInfo info)
		{
			var fromCell = CellOf(info.from);
			var toCell = CellOf(info.to);
			Vector3 a = CenterOf(info.from), b = CenterOf(info.to);
			// Идём по изгибу улицы между клетками, если она есть,
			// иначе — по прямой.
			StreetLink link = fromCell != null && toCell != null
				? View.FindLink(fromCell, toCell) : null;
			// Follows the link's curve, evaluated from the fromCell side, or a straight line when
			// the cells are not linked.
			System.Func<float, Vector3> path = link != null
				? (t => link.Evaluate(t, fromCell))
				: (t => Vector3.Lerp(a, b, t));
			float length = link != null ? link.Length : Vector3.Distance(a, b);
			// animating is already true here, so this hides the reach and hover markers for the
			// walk.
			RefreshMarkers();

			// По пути поднимаем мост — одновременно с шагом.
			// Without a player the step takes no time, so the bridge rises at once.
			if ((info.events & StepEvents.BridgeRaised) != 0 && info.raisedBridge >= 0)
				StartCoroutine(RaiseBridgeLater(info.raisedBridge, Player != null ? Player.StepDuration(length) * bridgeRaiseAt : 0f));

			if (Player != null) yield return Player.Walk(path, length, StandOf(info.to));
			Arrive(info, toCell);
		}

		IEnumerator RaiseBridgeLater(int node, float delay)
		{
			yield return new WaitForSeconds(delay);
			var cell = CellOf(node);
			// With no cell the bridge itself is skipped, but shake and sound still play.
			if (cell != null)
			{
				if (cell.bridge != null) cell.bridge.SetRaised(true, true);
				SetBridgeLinks(cell, true, true);
			}
			if (cameraRig != null) cameraRig.Shake(bridgeShake);
			if (sfx != null) sfx.PlayBridge();
		}

		void Arrive(StepInfo info, CellView cell)
		{
			if (sfx != null) sfx.PlayArrival(info.events, info.to);
			if (cell != null)
			{
				// Lamp and Grand both light the lamp; Grand also shakes and gets the stronger
				// punch.
				if ((info.events & (StepEvents.Lamp | StepEvents.Grand)) != 0 && cell.lamp != null)
					cell.lamp.SetLit(true, true);
				if ((info.events & StepEvents.Vent) != 0 && cell.vent != null)
					cell.vent.SetSpent(true, true);
			}
			if ((info.events & StepEvents.Grand) != 0 && cameraRig != null) cameraRig.Shake(grandShake);
			// Наезд камеры: сильнее на большом рожке, слабее на фонаре.
			if (cameraRig != null)
			{
				if ((info.events & StepEvents.Grand) != 0) cameraRig.Punch(punchGrand);
				else if ((info.events & StepEvents.Lamp) != 0) cameraRig.Punch(punchLamp);
			}
			if (cell != null && cell.floor != null)
				StartCoroutine(Juice.Pop(cell.floor.transform, Vector3.one, 1.12f, 0.26f));
			// The torch catches up with the state only after the walk.
			if (Player != null) Player.SetTorch(controller.FlameFrac, controller.Status == GameStatus.Lost);
		}

		void StopAnimations()
		{
			// This stops every coroutine on this view, including a pending bridge raise, the intro
			// wave and cell pops, and puts back the scales they were animating (floors pop around
			// one, the wave's items grow to their stored scale), so the instant state apply that
			// usually follows leaves no half-done effect.
			StopAllCoroutines();
			if (View != null)
				foreach (var c in View.Cells)
					if (c != null && c.floor != null) c.floor.transform.localScale = Vector3.one;
			foreach (var item in introBase)
				if (item.Key != null) item.Key.localScale = item.Value;
			// The coroutine was stopped, so the stale handle is dropped and the next step starts a
			// fresh runner; queued steps are discarded, and the instant apply shows where they
			// end.
			queueRoutine = null;
			pending.Clear();
			animating = false;
		}

		void OnReset()
		{
			StopAnimations();
			if (Player != null && controller.State != null) Player.Place(StandOf(controller.State.pos));
			ApplyStateInstant();
			RefreshMarkers();
		}

		void OnStateChanged()
		{
			// Mid-animation the torch is left to Arrive, so it does not jump ahead of the walking
			// player.
			if (!animating && Player != null)
				Player.SetTorch(controller.FlameFrac, controller.Status == GameStatus.Lost);
			RefreshMarkers();
		}

		void OnDenied()
		{
			if (cameraRig != null) cameraRig.Shake(denyShake);
			if (Player != null) Player.Deny();
		}

		void OnFinished(GameStatus status)
		{
			if (status == GameStatus.Won)
			{
				// Победа — праздник: все огни — одной волной, камера вздрагивает,
				// на весь экран летят искры.
				int k = 0;
				foreach (var c in View.Cells)
					if (c != null && c.lamp != null) c.lamp.Celebrate(0.25f + 0.08f * k++);
				if (cameraRig != null) cameraRig.Punch(punchWin);
				if (winEmbers != null)
				{
					// Embers start 4 units below the camera at z 0.
					if (cameraRig != null)
						winEmbers.transform.position = new Vector3(cameraRig.transform.position.x,
							cameraRig.transform.position.y - 4f, 0f);
					winEmbers.Play();
				}
			}
			if (status == GameStatus.Lost)
			{
				// Forces the torch to zero, whatever flame fraction the controller reports.
				if (Player != null) Player.SetTorch(0f, true);
				if (cameraRig != null) cameraRig.Shake(lostShake);
			}
			RefreshMarkers();
		}

		void OnFloater(int node, string text, FloaterTone tone)
		{
			if (theme == null || theme.floater == null) return;
			var cell = CellOf(node);
			Vector3 pos = cell != null ? cell.LabelPosition : CenterOf(node) + Vector3.up;
			// One new floater per call under markersRoot; floaters are not pooled, and the Gas
			// tone picks the gas colour, any other the cool one.
			var f = Instantiate(theme.floater, pos, Quaternion.identity, markersRoot);
			f.Show(text, tone == FloaterTone.Gas ? theme.floaterGas : theme.floaterCool);
		}

		// ---------------- МАРКЕРЫ ----------------

		void RefreshMarkers()
		{
			int reachUsed = 0, hintUsed = 0, dotsUsed = 0;
			bool hoverActive = false, bubbleActive = false;
			// Markers need the Play screen, a view and a state; otherwise every pooled marker is
			// hidden below.
			bool playing = controller != null && controller.Screen == GameScreen.Play
				&& View != null && controller.State != null;
			// Reach halos and the hover preview only show when the player is idle and the game is
			// still Playing.
			if (playing && controller.Status == GameStatus.Playing && !controller.Walking && !animating)
			{
				var map = controller.Map;
				var s = controller.State;
				// Достижимые соседи — цветным ореолом.
				foreach (int next in map.adj[s.pos])
					if (controller.IsReachable(next))
						Place(reachPool, theme != null ? theme.markerReach : null, ref reachUsed, CenterOf(next));
				// Предпросмотр пути под курсором.
				if (controller.HoverNode >= 0 && controller.HoverPath.Count > 0)
				{
					// The hover marker and cost bubble go on the last node of the path; both are
					// instantiated lazily once and reused.
					int target = controller.HoverPath[controller.HoverPath.Count - 1];
					if (theme != null && theme.markerHover != null)
					{
						if (hoverMarker == null)
							hoverMarker = Instantiate(theme.markerHover, markersRoot);
						hoverMarker.transform.position = CenterOf(target);
						hoverMarker.SetActive(true);
						hoverActive = true;
					}
					DotsAlong(s.pos, controller.HoverPath, hoverDotColor, ref dotsUsed);
					if (theme != null && theme.costBubble != null)
					{
						if (bubble == null)
							bubble = Instantiate(theme.costBubble, markersRoot);
						var hc = CellOf(target);
						bubble.Show(hc != null ? hc.LabelPosition : CenterOf(target) + Vector3.up * 0.8f,
							controller.HoverCost, controller.HoverCost <= s.flame);
						bubbleActive = true;
					}
				}
			}
			// Подсказка — отдельным цветом.
			if (playing && controller.HintPath.Count > 0 && controller.Status == GameStatus.Playing)
			{
				foreach (int node in controller.HintPath)
					Place(hintPool, theme != null ? theme.markerHint : null, ref hintUsed, CenterOf(node));
				// Shares dotsUsed with the hover path, so hint dots take pool slots after the
				// hover dots.
				DotsAlong(controller.State.pos, controller.HintPath, hintDotColor, ref dotsUsed);
			}
			// Slots beyond what this refresh used are hidden, not destroyed.
			for (int i = reachUsed; i < reachPool.Count; i++) reachPool[i].SetActive(false);
			for (int i = hintUsed; i < hintPool.Count; i++) hintPool[i].SetActive(false);
			for (int i = dotsUsed; i < dotPool.Count; i++) dotPool[i].gameObject.SetActive(false);
			if (!hoverActive && hoverMarker != null) hoverMarker.SetActive(false);
			if (!bubbleActive && bubble != null) bubble.Hide();
		}

		void Place(List<GameObject> pool, GameObject prefab, ref int used, Vector3 pos)
		{
			if (prefab == null) return;
			// When the pool is exhausted it grows by one instance; entries are reused in order.
			if (used >= pool.Count) pool.Add(Instantiate(prefab, markersRoot));
			var g = pool[used++];
			g.transform.position = pos;
			g.SetActive(true);
		}

		void DotsAlong(int start, List<int> path, Color color, ref int used)
		{
			if (theme == null || theme.pathDot == null) return;
			int from = start;
			foreach (int node in path)
			{
				var ca = CellOf(from);
				var cb = CellOf(node);
				var link = ca != null && cb != null ? View.FindLink(ca, cb) : null;
				Vector3 a = CenterOf(from), b = CenterOf(node);
				float len = link != null ? link.Length : Vector3.Distance(a, b);
				// Dots split each segment evenly: length 1.1 with spacing 0.22 gives 5 steps and 4
				// dots at 0.2, 0.4, 0.6 and 0.8, leaving out both ends; spacing is clamped to at
				// least 0.05.
				int steps = Mathf.Max(1, Mathf.RoundToInt(len / Mathf.Max(0.05f, pathDotSpacing)));
				for (int k = 1; k < steps; k++)
				{
					float f = (float)k / steps;
					Vector3 p = link != null ? link.Evaluate(f, ca) : Vector3.Lerp(a, b, f);
					SpriteRenderer dot;
					if (used >= dotPool.Count)
					{
						// В пул кладём спрайт точки из созданного префаба.
						var instance = Instantiate(theme.pathDot, markersRoot);
						dotPool.Add(instance.GetComponentInChildren<SpriteRenderer>());
					}
					dot = dotPool[used++];
					// A null slot still uses up its index but is skipped.
					if (dot == null) continue;
					// Хлопушку так, чтобы волна пробегала по тем же точкам,
					// в том же порядке, в котором они встают.
					if (!dot.gameObject.activeSelf)
					{
						var ap = dot.GetComponent<AppearPop>();
						// Only dots that are just becoming visible get a delay, 0.02 s per slot
						// index, e.g. the tenth slot waits 0.2 s.
						if (ap != null) ap.delay = used * 0.02f;
					}
					dot.gameObject.SetActive(true);
					dot.transform.position = p;
					dot.color = color;
				}
				// The next segment starts where this one ended, so the dots follow the whole path.
				from = node;
			}
		}
	}
}
