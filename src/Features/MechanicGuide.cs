/*
 * Shows one-time tips about map mechanics in a speech bubble, one tip at a time, only on levels
 * whose id starts with "perspective-night". At start, on level load and on restart, BeginLevel
 * clears the old queue, scans the map for bridges, keys, gates, braziers and storm lamps, and
 * queues each tip that is present, unread and has non-blank text. Update and Dismissed then drain
 * the queue through ShowNext, but only while CanShow holds. A tip is stored as read in PlayerPrefs
 * only when the player dismisses it, so tips dropped by a finish or reload come back later.
 */
using System;
using System.Collections.Generic;
using Solnorel.PerspectiveLevels.ArtistUI;
using UnityEngine;

namespace Solnorel.Features
{
    /// <summary>Одноразовые подсказки о механиках в перспективных ночах — только когда механика встречается на карте.
    /// Показываются реплику за репликой, исчезают навсегда после нажатия, хранятся в PlayerPrefs.
    /// Не трогает симулятор: только читает карту при загрузке и перезапуске уровня.</summary>
    [DefaultExecutionOrder(400)]
    [DisallowMultipleComponent]
    public sealed class MechanicGuide : MonoBehaviour
    {
        /// <summary>
        /// Each tip's read flag is stored under this prefix plus the enum name, with the value 1
        /// meaning read.
        /// </summary>
        private const string SeenPrefix = "solnorel2.mechanics.v1.";

        private ArtistHud hud;
        private GameController controller;
        private MechanicTips tips;
        private SpeechBubble bubble;
        /// <summary>
        /// Tips still to show on this level, in enum order; BeginLevel fills it, ShowNext takes
        /// from it and Cancel empties it.
        /// </summary>
        private readonly Queue<MechanicTip> pending = new Queue<MechanicTip>();
        /// <summary>
        /// The tip now in the bubble; while it is set ShowNext does nothing, and null frees the
        /// bubble for the next tip.
        /// </summary>
        private MechanicTip? current;

        /// <summary>Добавляет компонент на объект HUD, если его там ещё нет.</summary>
        public static void Install(ArtistHud hud)
        {
            // Skips a null or destroyed HUD and one that already has the component, so repeated
            // calls add at most one guide.
            if (hud && !hud.GetComponent<MechanicGuide>()) hud.gameObject.AddComponent<MechanicGuide>();
        }

        /// <summary>
        /// A missing key reads as 0, so a tip that was never dismissed counts as unread.
        /// </summary>
        public static bool WasRead(MechanicTip tip) => PlayerPrefs.GetInt(SeenPrefix + tip, 0) == 1;

        public static void ResetReadTips()
        {
            // Deletes the flag of every enum value, so every tip can show again on the next level
            // that contains its mechanic.
            foreach (MechanicTip tip in Enum.GetValues(typeof(MechanicTip))) PlayerPrefs.DeleteKey(SeenPrefix + tip);
            PlayerPrefs.Save();
        }

        private void Start()
        {
            hud = GetComponent<ArtistHud>();
            controller = hud ? hud.controller : null;
            tips = Resources.Load<MechanicTips>("MechanicTips");
            // Without any one of these the component turns itself off before it subscribes to
            // events, so no tips are ever queued.
            if (!hud || !controller || !tips) { enabled = false; return; }
            controller.LevelLoaded += BeginLevel;
            controller.Restarted += BeginLevel;
            controller.Finished += OnFinished;
            BeginLevel();
        }

        private void BeginLevel()
        {
            // Cancel runs first, so a restart or a new level never keeps the previous level's
            // queue or bubble.
            Cancel();
            if (!controller.Level || controller.Map == null || string.IsNullOrEmpty(controller.Level.id) ||
                !controller.Level.id.StartsWith("perspective-night", StringComparison.Ordinal)) return;
            // A set, so a mechanic is queued once however many cells carry it.
            var present = new HashSet<MechanicTip>();
            foreach (var cell in controller.Map.nodes)
            {
                if (cell.kind == CellKind.Bridge) present.Add(MechanicTip.Bridge);
                if (cell.key) present.Add(MechanicTip.Key);
                if (cell.kind == CellKind.Gate) present.Add(MechanicTip.Gate);
                if (cell.brazier) present.Add(MechanicTip.Brazier);
                if (cell.lamp == LampKind.Storm) present.Add(MechanicTip.Storm);
            }
            // Walks the enum rather than the set, so the queue follows MechanicTip declaration
            // order and not map order; a blank text skips the tip.
            foreach (MechanicTip tip in Enum.GetValues(typeof(MechanicTip)))
                if (present.Contains(tip) && !WasRead(tip) && !string.IsNullOrWhiteSpace(tips.TextFor(tip, controller.Rules)))
                    pending.Enqueue(tip);
            ShowNext();
        }

        private bool CanShow =>
            hud && controller && controller.Screen == GameScreen.Play && controller.Status == GameStatus.Playing &&
            !hud.IsPaused && !hud.MenuTransitioning && !SettingsPanel.IsOpen;

        private void Update()
        {
            // While a tip is current, Update only syncs the bubble's visibility; otherwise it
            // retries ShowNext each frame, which picks up tips that were queued while CanShow was
            // false.
            if (current.HasValue && bubble)
            {
                // Пауза и панель настроек прячут пузырь; снятие паузы возвращает его тем же сообщением.
                if (bubble.gameObject.activeSelf != CanShow) bubble.gameObject.SetActive(CanShow);
            }
            else if (CanShow) ShowNext();
        }

        private void ShowNext()
        {
            if (current.HasValue || pending.Count == 0 || !CanShow) return;
            if (!bubble)
            {
                // The bubble is created lazily on the first tip and then reused, so Dismissed is
                // subscribed only once.
                bubble = SpeechBubble.Create(hud);
                bubble.Dismissed += Dismissed;
            }
            current = pending.Dequeue();
            // The second argument tells the bubble whether more tips follow, which picks its
            // "next" or "close" prompt.
            bubble.Say(tips.TextFor(current.Value, controller.Rules), pending.Count > 0);
            var expression = hud.GetComponentInChildren<PortraitExpression>(true);
            if (expression) expression.ShowExpression(PortraitMood.Neutral);
        }

        private void Dismissed()
        {
            if (!current.HasValue) return;
            // Marked read only here, on the player's click, and saved at once.
            PlayerPrefs.SetInt(SeenPrefix + current.Value, 1);
            PlayerPrefs.Save();
            current = null;
            // Chains straight to the next queued tip.
            ShowNext();
        }

        private void Cancel()
        {
            // Недочитанная реплика НЕ помечается прочитанной: при новом входе игрок увидит её снова.
            pending.Clear();
            current = null;
            if (bubble) bubble.Hide();
        }

        /// <summary>
        /// The finish status is ignored: any finish drops the queue and the current tip unread.
        /// </summary>
        private void OnFinished(GameStatus status) => Cancel();

        private void OnDestroy()
        {
            if (controller)
            {
                controller.LevelLoaded -= BeginLevel;
                controller.Restarted -= BeginLevel;
                controller.Finished -= OnFinished;
            }
            // Unhooks from and destroys the bubble this guide created, since it lives on its own
            // object under the HUD.
            if (bubble)
            {
                bubble.Dismissed -= Dismissed;
                Destroy(bubble.gameObject);
            }
        }
    }
}
