/*
 * Stores the player's volume and screen choices in PlayerPrefs and applies them, and provides one
 * shared cursor tooltip that any UI element can use. Volume setters clamp the value to 0..1, store
 * it and go through Notify, which pushes Master into the AudioListener and raises Changed so that
 * listeners such as the music player re-read their levels. ApplyScreen stores the mode and size,
 * saves them at once and resizes the window, and Boot reapplies them after the first scene loads.
 * HoverTooltip instances share one static panel: the hovered element becomes its owner and, after
 * a delay, rebuilds and places the panel every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Solnorel.Features
{
    /// <summary>Громкость и экран. Сохраняется между ночами и запусками.</summary>
    public static class GameSettings
    {
        /// <summary>
        /// These are the PlayerPrefs keys, so renaming one loses the value already stored under the
        /// old key.
        /// </summary>
        const string KMaster = "phon.settings.master", KMusic = "phon.settings.music",
                     KSfx = "phon.settings.sfx", KMode = "phon.settings.displayMode",
                     KWidth = "phon.settings.width", KHeight = "phon.settings.height";
        /// <summary>
        /// Raised after every volume change and after ApplyScreen, once the listener volume has
        /// been reapplied.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// Setters write PlayerPrefs but do not flush to disk; Save does that. Defaults apply only
        /// while the key is absent, and a value such as 1.4 is stored as 1.
        /// </summary>
        public static float Master { get => PlayerPrefs.GetFloat(KMaster, 1f); set { PlayerPrefs.SetFloat(KMaster, Mathf.Clamp01(value)); Notify(); } }
        public static float Music { get => PlayerPrefs.GetFloat(KMusic, .7f);  set { PlayerPrefs.SetFloat(KMusic, Mathf.Clamp01(value)); Notify(); } }
        public static float Sfx { get => PlayerPrefs.GetFloat(KSfx, .85f);     set { PlayerPrefs.SetFloat(KSfx, Mathf.Clamp01(value)); Notify(); } }
        /// <summary>
        /// Any channel other than Music reads the Sfx level.
        /// </summary>
        public static float Volume(AudioChannel channel) => channel == AudioChannel.Music ? Music : Sfx;

        // Всё, что влезает в экран игрока, минус заведомо мелкие режимы.
        public static readonly (FullScreenMode Mode, string Label)[] DisplayModes = {
            (FullScreenMode.Windowed, "Окно"),
            (FullScreenMode.ExclusiveFullScreen, "Полный экран"),
            (FullScreenMode.FullScreenWindow, "Окно без рамки")
        };
        static readonly Vector2Int[] Standard = {
            new(1280, 720), new(1366, 768), new(1600, 900), new(1920, 1080),
            new(2560, 1080), new(2560, 1440), new(3440, 1440), new(3840, 2160),
            new(1280, 800), new(1680, 1050), new(1920, 1200)
        };
        public static List<Vector2Int> Resolutions()
        {
            // Both limits are raised to at least 1280x720, so even a smaller display offers
            // 1280x720. On a 1366x768 display only 1280x720 and 1366x768 pass the filter below,
            // because 1280x800 fails on height.
            int maxW = Mathf.Max(Display.main.systemWidth, 1280), maxH = Mathf.Max(Display.main.systemHeight, 720);
            var list = Standard.Where(r => r.x <= maxW && r.y <= maxH).ToList();
            foreach (var r in Screen.resolutions) // реальные режимы монитора сверх списка
            {
                var v = new Vector2Int(r.width, r.height);
                // A monitor mode is added only when it is at least 1280x720, already belongs to
                // Standard and is not yet listed.
                if (v.x >= 1280 && v.y >= 720 && !list.Contains(v) && Standard.Contains(v)) list.Add(v);
            }
            // The desktop size is always offered, even when it matches no standard entry, for
            // example 2880x1800.
            var native = new Vector2Int(maxW, maxH);
            if (!list.Contains(native)) list.Add(native);
            // Sorted by pixel count, then width: 1680x1050 (1764000) comes before 1920x1080
            // (2073600), and equal areas order by the narrower first.
            return list.Distinct().OrderBy(v => v.x * v.y).ThenBy(v => v.x).ToList();
        }

        /// <summary>
        /// Until ApplyScreen has run once, both fall back to the current screen mode and size.
        /// </summary>
        public static FullScreenMode SavedMode => (FullScreenMode)PlayerPrefs.GetInt(KMode, (int)Screen.fullScreenMode);
        public static Vector2Int SavedResolution => new(PlayerPrefs.GetInt(KWidth, Screen.width), PlayerPrefs.GetInt(KHeight, Screen.height));

        public static void ApplyScreen(FullScreenMode mode, Vector2Int size)
        {
            // Stored before the resize so that Boot restores the same choice at the next launch,
            // and flushed at once instead of waiting for Save.
            PlayerPrefs.SetInt(KMode, (int)mode);
            PlayerPrefs.SetInt(KWidth, size.x);
            PlayerPrefs.SetInt(KHeight, size.y);
            PlayerPrefs.Save();
            Screen.SetResolution(size.x, size.y, mode);
            Notify();
        }

        /// <summary>
        /// When Solnorel.Sfx.Enabled is false the whole listener is muted, whatever Master holds.
        /// The Music and Sfx levels are not applied here.
        /// </summary>
        public static void ApplyAudio() => AudioListener.volume = Solnorel.Sfx.Enabled ? Master : 0f;
        static void Notify() { ApplyAudio(); Changed?.Invoke(); }
        public static void Save() => PlayerPrefs.Save();

        // Поднимается после загрузки первой сцены: сохранённый экран, звук и музыка между сценами.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            ApplyAudio();
            // The key exists only after ApplyScreen, so a first launch keeps the current window
            // instead of forcing a size.
            if (PlayerPrefs.HasKey(KMode))
            {
                var res = SavedResolution;
                Screen.SetResolution(res.x, res.y, SavedMode);
            }
            MusicPlayer.Ensure();
        }
    }

    /// <summary>
    /// Подсказка при наведении: короткая пояснительная строка
    /// у курсора. Цепляется к любой кнопке, остальное не требуется.
    /// </summary>
    public sealed class HoverTooltip : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler,
                                       UnityEngine.EventSystems.IPointerExitHandler, UnityEngine.EventSystems.IPointerDownHandler
    {
        /// <summary>
        /// -1 means not hovered; otherwise it is the unscaled time from which the delay is counted.
        /// </summary>
        float enterTime = -1f;
        public float delay = .35f;
        [TextArea(1, 4)] public string text;
        /// <summary>
        /// When set, it takes precedence over text and is called every frame while the tip is
        /// shown, so its message tracks changing game state.
        /// </summary>
        public Func<string> provider;

        /// <summary>
        /// Reuses a tooltip already on the target and replaces its provider, so repeated installs
        /// don't stack components. Raycast targeting is switched on so that pointer events reach a
        /// graphic that would otherwise ignore them.
        /// </summary>
        public static HoverTooltip Attach(GameObject target, Func<string> provider)
        {
            if (!target) return null;
            var tooltip = target.GetComponent<HoverTooltip>();
            if (!tooltip) tooltip = target.AddComponent<HoverTooltip>();
            tooltip.provider = provider;
            var graphic = target.GetComponent<UnityEngine.UI.Graphic>();
            if (graphic) graphic.raycastTarget = true;
            return tooltip;
        }

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e)
        {
            enterTime = Time.unscaledTime;
            // Takes over the shared panel, and the previous owner's Update stops at its next
            // check.
            owner = this;
        }
        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e)
        {
            enterTime = -1f;
            if (owner == this) Hide();
        }
        public void OnPointerDown(UnityEngine.EventSystems.PointerEventData e)
        {
            // With the default delay, this keeps the tip hidden for about 10.35 s after a click,
            // unless the pointer leaves and comes back.
            enterTime = Time.unscaledTime + 10f;   // курсор уже над кнопкой — ждём, пока уведёт
            if (owner == this) Hide();
        }

        void OnDisable()
        {
            enterTime = -1f;
            if (owner == this) Hide();
        }

        void Update()
        {
            // Only the owner that has been hovered for at least delay seconds of unscaled time
            // draws the tip, so tooltips also work while the game is paused.
            if (owner != this || enterTime < 0f || Time.unscaledTime - enterTime < delay) return;
            string message = provider != null ? provider() : text;
            // A null or empty message, such as the default case of TooltipFor, hides the panel and
            // drops ownership.
            if (string.IsNullOrEmpty(message)) { Hide(); return; }
            Show(message);
        }

        /// <summary>
        /// One panel is shared by all tooltips, and owner marks which instance may show it.
        /// </summary>
        static RectTransform tip;
        static UnityEngine.UI.Text tipText;
        static Canvas tipCanvas;
        static HoverTooltip owner;

        void Show(string value)
        {
            Ensure();
            tip.gameObject.SetActive(true);
            tipText.text = value;

            // Рост по ширине фона под текст, иначе длинные строки режет обрезкой.
            var root = (RectTransform)tipCanvas.transform;
            // Without a mouse, the tip is placed at the element's own position.
            Vector2 at = UnityEngine.InputSystem.Mouse.current != null
                ? UnityEngine.InputSystem.Mouse.current.position.ReadValue()
                : (Vector2)transform.position;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(root, at, null, out Vector2 local);

            // There are 18 units of padding on each side. A text preferring a width of 200 gives a
            // 236-wide panel, while one preferring 600 is capped at 460, wraps within 424 and
            // grows in height instead.
            float width = Mathf.Min(460f, tipText.preferredWidth + 36f);
            tipText.rectTransform.sizeDelta = new Vector2(width - 36f, 0f);
            float height = tipText.preferredHeight + 22f;
            tip.sizeDelta = new Vector2(width, height);

            Vector2 half = root.rect.size / 2f;
            Vector2 position = local + new Vector2(22f, -28f);
            // The tip hangs from its top-left pivot just below the cursor. If its right edge would
            // come within 8 units of the canvas edge, it flips to the cursor's left. If its bottom
            // would pass the lower edge, it moves above the cursor.
            if (position.x + width > half.x - 8f) position.x = local.x - width - 16f;
            if (position.y - height < -half.y + 8f) position.y = local.y + height + 18f;
            tip.anchoredPosition = position;
        }

        static void Hide() { if (tip) tip.gameObject.SetActive(false); owner = null; }

        void Ensure()
        {
            // Once the panel is built, only the font is refreshed from the hovered element; a
            // destroyed panel fails this check and is rebuilt.
            if (tip) { tipText.font = UiKit.FontFrom(this); return; }
            tipCanvas = UiKit.OverlayCanvas("Tooltips (runtime)", 1000);
            // If the tip took raycasts, appearing under the cursor would send pointer-exit to the
            // hovered element and hide the tip again.
            tipCanvas.GetComponent<UnityEngine.UI.GraphicRaycaster>().enabled = false; // не перехватывает наведение
            // Kept across scene loads because the static references outlive the scene.
            DontDestroyOnLoad(tipCanvas.gameObject);

            var panel = UiKit.Panel("Tooltip", tipCanvas.transform, new Color(.11f, .085f, .06f, .96f), false);
            UiKit.Border(panel.gameObject, new Color(.78f, .60f, .34f, .9f), 2f);
            UiKit.Ink3D(panel.gameObject, 4f);
            tip = panel.rectTransform;
            // Anchored at the canvas centre so that anchoredPosition matches the local point
            // computed in Show.
            tip.anchorMin = tip.anchorMax = new Vector2(.5f, .5f);
            tip.pivot = new Vector2(0f, 1f);

            tipText = UiKit.Label("Text", tip, UiKit.FontFrom(this), "", 24, UiKit.Cream, TextAnchor.MiddleLeft);
            tipText.rectTransform.anchorMin = tipText.rectTransform.anchorMax = new Vector2(0f, 1f);
            tipText.rectTransform.pivot = new Vector2(0f, 1f);
            tipText.rectTransform.anchoredPosition = new Vector2(18f, -11f);
            tipText.horizontalOverflow = HorizontalWrapMode.Wrap; // длинную строку переносим, фон растёт по высоте
            tipText.gameObject.AddComponent<UnityEngine.UI.ContentSizeFitter>().verticalFit = UnityEngine.UI.ContentSizeFitter.FitMode.PreferredSize;
        }
    }
}
