/*
 * Adds hover help and extra panels to an already built artist HUD, and animates menu panels
 * sliding in and out. Install attaches a tooltip to each HudAction and to the lantern, then the
 * mechanic guide, and adds fire numbers only when a canvas, a controller and a presentation are
 * all present. Tooltip texts are built on demand, so the undo, hint and flame counts are read at
 * hover time. MenuSlideMotion moves its content between a rest position and an offset above the
 * top of the screen, measured from the current layout, and blocks clicks while an animation runs.
 */
using System;
using System.Linq;
using Solnorel.PerspectiveLevels;
using Solnorel.PerspectiveLevels.ArtistUI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Solnorel.Features
{
    /// <summary>Цеплятель компонентов к уже построенному HUD. Сам обходит элементы и собирает UI.</summary>
    public static class HudExtras
    {
        public const string MenuScene = "Assets/Solnorel/MainMenu/Scenes/MainMenu.unity";

        public static void Install(ArtistHud hud)
        {
            // A destroyed or missing HUD installs nothing.
            if (!hud) return;
            InstallTooltips(hud);
            MechanicGuide.Install(hud);
            var canvas = hud.GetComponentInParent<Canvas>();
            if (canvas && hud.controller && hud.presentation) FireNumbers.Install(canvas, hud.controller, hud.presentation);
        }

        static void InstallTooltips(ArtistHud hud)
        {
            // Inactive children are included, so buttons that are hidden at install time still get
            // tooltips.
            foreach (var action in hud.GetComponentsInChildren<HudAction>(true))
            {
                // Copied into a local so that each lambda keeps its own button's command.
                var command = action.command;
                HoverTooltip.Attach(action.gameObject, () => TooltipFor(hud, command));
            }
            // In percent mode, flame and step costs are shown as percentages; otherwise flame is
            // shown out of Torch. Without a controller or a state, only the title is shown.
            if (hud.lantern)
                HoverTooltip.Attach(hud.lantern.gameObject, () =>
                    hud.controller && hud.controller.State != null
                        ? hud.controller.Percent
                            ? $"Огонь факела: {hud.controller.State.flame}%\nШаг стоит {hud.controller.Rules.streetCost}%, лужа — {hud.controller.Rules.puddleCost}%."
                            : $"Огонь факела: {hud.controller.State.flame} из {hud.controller.Torch}\nКаждый шаг сжигает огонь, лужи — вдвое больше."
                        : "Огонь факела");
        }

        /// <summary>
        /// Counts come from the controller at call time, and without a controller a plain label
        /// with the key is returned. Unknown commands yield null, which makes the tooltip hide.
        /// </summary>
        static string TooltipFor(ArtistHud hud, HudCommand command)
        {
            var controller = hud.controller;
            switch (command)
            {
                case HudCommand.Undo:
                    return controller ? $"Шаг назад — отменить последний ход  [Z]\nОсталось отмен: {controller.UndosLeft}" : "Шаг назад  [Z]";
                case HudCommand.Hint:
                    if (!controller) return "Подсказка  [H]";
                    // The remaining count is shown only when hints are limited.
                    return controller.HintsLimited
                        ? $"Подсказка — показать лучший путь  [H]\nОсталось подсказок: {controller.HintsLeft} из {controller.Rules.hintsPerNight}"
                        : "Подсказка — показать лучший путь  [H]";
                case HudCommand.Restart:
                    return "Начать ночь заново  [R]\nВозвращает огонь, отмены и подсказки";
                case HudCommand.Next:
                    return "Следующая ночь  [N]";
                case HudCommand.Pause:
                    return "Пауза и настройки  [Esc]";
                case HudCommand.Resume:
                    return "Продолжить  [Esc]";
                case HudCommand.CloseResult:
                    return "Закрыть окно и посмотреть на карту";
                case HudCommand.Settings:
                    return "Громкость, музыка, режим экрана";
                case HudCommand.MainMenu:
                    // Leaving warns that progress is lost unless the night is already won.
                    return controller && controller.Status == GameStatus.Won
                        ? "Вернуться в главное меню"
                        : "Выйти в главное меню. Прогресс ночи не сохранится";
                default: return null;
            }
        }
    }

    /// <summary>
    /// Показ и уход игрового меню лёгким сдвигом сверху.
    /// Логика не знает конкретный префаб: назначаются лишь видимые содержимые листы.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MenuSlideMotion : MonoBehaviour
    {
        /// <summary>
        /// The panels that slide. If this is empty, For fills it from the owner's children.
        /// </summary>
        public RectTransform[] content = Array.Empty<RectTransform>();
        /// <summary>
        /// Its alpha fades with visibility, starting from the colour captured at first use.
        /// </summary>
        public Image dim;
        [Min(.01f), Tooltip("Время появления сверху, в секундах.")]
        public float enterSeconds = .35f;
        [Min(.01f), Tooltip("Время вылета вверх перед действием кнопки.")]
        public float exitSeconds = .2f;
        /// <summary>
        /// The strength of the bounce curve in Animate; 0 gives a plain deceleration.
        /// </summary>
        [Range(0f, 2f), Tooltip("Небольшой отскок при появлении. 0 — без отскока.")]
        public float overshoot = 1.1f;

        Phase phase;
        CanvasGroup gate;
        /// <summary>
        /// For each content item, its rest position and the parent-local shift that puts it above
        /// the screen.
        /// </summary>
        Vector3[] home, offset;
        Color dimColor;
        bool initialized;
        float visibility;
        /// <summary>
        /// The screen size at the last measure; Pose re-measures when it changes.
        /// </summary>
        int screenWidth, screenHeight;

        public bool IsAnimating => phase == Phase.Entering || phase == Phase.Exiting;
        public bool IsShown => phase != Phase.Hidden;
        public bool IsVisible => phase == Phase.Visible;
        /// <summary>Текущая видимость: 0 — за верхним краем, 1 — на месте. Для пересчёта координат частиц.</summary>
        public float Visibility => visibility;

        enum Phase { Hidden, Entering, Visible, Exiting }

        /// <summary>
        /// Fills content only when it is empty, so inspector assignments take precedence. A main
        /// menu slides every direct RectTransform child except its two backdrop layers. Other menus
        /// slide only a "Paper" child and fade an Image on the owner or on a "Dim" child.
        /// </summary>
        public static MenuSlideMotion For(GameObject owner, bool mainMenu = false)
        {
            var motion = owner.GetComponent<MenuSlideMotion>();
            if (!motion) motion = owner.AddComponent<MenuSlideMotion>();
            if (motion.content == null || motion.content.Length == 0)
            {
                if (mainMenu)
                {
                    motion.content = owner.transform.Cast<Transform>().OfType<RectTransform>()
                        .Where(t => t.name != "Town background" && t.name != "Night shade").ToArray();
                }
                else
                {
                    var paper = owner.transform.Find("Paper") as RectTransform;
                    motion.content = paper ? new[] { paper } : Array.Empty<RectTransform>();
                    motion.dim = owner.GetComponent<Image>();
                    if (!motion.dim && owner.transform.Find("Dim")) motion.dim = owner.transform.Find("Dim").GetComponent<Image>();
                }
            }
            return motion;
        }

        void Initialize()
        {
            if (initialized) return;
            initialized = true;
            // Runs once. Missing entries are dropped so that the home and offset indices stay
            // aligned with content.
            content = content.Where(t => t).ToArray();
            home = content.Select(t => t.anchoredPosition3D).ToArray();
            offset = new Vector3[content.Length];
            gate = GetComponent<CanvasGroup>();
            if (!gate) gate = gameObject.AddComponent<CanvasGroup>();
            if (dim) dimColor = dim.color;
            Measure();
        }

        void Measure()
        {
            var canvas = GetComponentInParent<Canvas>();
            var camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            float top = float.PositiveInfinity;
            var corners = new Vector3[4];
            // Resets the items to rest and rebuilds the layout so that the corners reflect the
            // settled layout, not a mid-animation pose.
            for (int i = 0; i < content.Length; i++) content[i].anchoredPosition3D = home[i];
            Canvas.ForceUpdateCanvases();
            // Нужный сдвиг — от нижнего края содержимого до верхнего края экрана, с запасом. Берём его в
            // координатах холста, где живёт содержимое, чтобы scaleFactor не расходился с ним.
            for (int i = 0; i < content.Length; i++)
            {
                content[i].anchoredPosition3D = home[i];
                content[i].GetWorldCorners(corners);
                foreach (var corner in corners)
                    top = Mathf.Min(top, RectTransformUtility.WorldToScreenPoint(camera, corner).y);
            }
            // The lift is the screen distance from the lowest content corner to the top edge, plus
            // 48 px. Content whose bottom sits at y=200 on a 1080-high screen needs 928 px.
            float lift = content.Length == 0 ? 0f : Mathf.Max(0f, Screen.height - top) + 48f;
            for (int i = 0; i < content.Length; i++)
            {
                var root = (RectTransform)content[i].parent;
                Vector2 from = RectTransformUtility.WorldToScreenPoint(camera, content[i].position);
                // Converting two screen points into the parent's space turns the screen lift into
                // local units for each item, whatever the canvas scale.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(root, from, camera, out Vector2 start);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(root, from + Vector2.up * lift, camera, out Vector2 end);
                offset[i] = end - start;
            }
            screenWidth = Screen.width;
            screenHeight = Screen.height;
        }

        void Pose(float value)
        {
            visibility = value;
            if (screenWidth != Screen.width || screenHeight != Screen.height) Measure();
            for (int i = 0; i < content.Length; i++)
            {
                // A value of 0 puts the item fully lifted and 1 puts it at rest. Values above 1,
                // produced by the bounce, push it slightly below rest.
                if (content[i]) content[i].anchoredPosition3D = home[i] + offset[i] * (1f - value);
            }
            if (dim)
            {
                var color = dimColor;
                color.a *= Mathf.Clamp01(value);
                dim.color = color;
            }
        }

        public bool Show(Action completed = null)
        {
            // Calls made during an animation are refused with false, and a panel that is already
            // shown completes at once.
            if (IsAnimating) return false;
            Initialize();
            if (phase == Phase.Visible)
            {
                completed?.Invoke();
                return true;
            }
            gameObject.SetActive(true);   // панель могла уже стоять скрытой — размер тогда был бы нулевым
            Measure();
            phase = Phase.Entering;
            // While it moves, the panel blocks clicks to what lies beneath it but takes none
            // itself.
            gate.interactable = false;
            gate.blocksRaycasts = true;
            Pose(0f);
            NaturalUiAudio.Menu(true);
            StartCoroutine(Animate(true, completed));
            return true;
        }

        public bool Hide(Action completed = null)
        {
            if (IsAnimating) return false;
            Initialize();
            if (phase == Phase.Hidden)
            {
                completed?.Invoke();
                return true;
            }
            Measure();
            phase = Phase.Exiting;
            gate.interactable = false;
            gate.blocksRaycasts = true;
            Pose(1f);
            NaturalUiAudio.Menu(false);
            StartCoroutine(Animate(false, completed));
            return true;
        }

        System.Collections.IEnumerator Animate(bool enter, Action completed)
        {
            // Unscaled time keeps menus animating while the game is paused.
            float duration = Mathf.Max(.01f, enter ? enterSeconds : exitSeconds), elapsed = 0f;
            while (elapsed < duration)
            {
                float time = Mathf.Clamp01(elapsed / duration);
                if (enter)
                {
                    // With an overshoot of 1.1, the curve starts at 0, reaches about 1.027 at 80%
                    // of the time and ends at 1.
                    float t = time - 1f;
                    // Нелинейное замедление с отскоком: бумага подлетает, доводит до места
                    // и чуть похлопывает, а не скользит на постоянной скорости.
                    Pose(1f + (overshoot + 1f) * t * t * t + overshoot * t * t);
                }
                else Pose(1f - time * time);
                // Pose runs before time advances, so the first frame shows the start pose. Exiting
                // follows 1 - time², which accelerates upward.
                yield return null;
                elapsed += Time.unscaledDeltaTime;
            }
            // The last frame usually stops short of the end, so the exact end pose is set before
            // input is unlocked.
            Pose(enter ? 1f : 0f);
            phase = enter ? Phase.Visible : Phase.Hidden;
            gate.interactable = enter;
            gate.blocksRaycasts = enter;
            completed?.Invoke();
        }

        void OnDisable()
        {
            // Disabling the panel mid-animation stops the animation without calling completed, and
            // puts the content back at rest with the original dim colour.
            StopAllCoroutines();
            phase = Phase.Hidden;
            visibility = 0f;
            if (!initialized) return;
            for (int i = 0; i < content.Length; i++) if (content[i]) content[i].anchoredPosition3D = home[i];
            if (dim) dim.color = dimColor;
            if (gate) { gate.interactable = false; gate.blocksRaycasts = false; }
        }
    }
}
