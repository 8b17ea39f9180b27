/*
 * Builds a runtime settings overlay with volume sliders, a window mode and a resolution cycler,
 * and Apply and Done buttons. Open keeps a single instance in a static field, builds the UI on a
 * new overlay canvas and slides it in. Close saves the settings, slides the panel out, restores
 * the earlier UI selection, destroys the canvas object and raises Closed. Each volume is written
 * to GameSettings as its slider moves, while the mode and resolution are only picked by index and
 * take effect when Apply is pressed. MechanicGuide reads IsOpen to hide its bubble.
 */
using System;
using System.Collections.Generic;
using Solnorel.PerspectiveLevels.ArtistUI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Solnorel.Features
{
    /// <summary>Панель «Настройки»: громкость, режим и разрешение окна.
    /// Создаётся в рантайме и живёт, только пока открыта.</summary>
    public sealed class SettingsPanel : MonoBehaviour
    {
        /// <summary>
        /// The single live panel; the close callback or OnDestroy clears it.
        /// </summary>
        private static SettingsPanel open;
        /// <summary>
        /// Uses Unity's object-to-bool conversion, so a destroyed panel counts as closed.
        /// </summary>
        public static bool IsOpen => open;

        private Font font;
        /// <summary>
        /// Indices into GameSettings.DisplayModes and resolutions; Step keeps them within the list
        /// lengths.
        /// </summary>
        private int modeIndex, resIndex;
        private List<Vector2Int> resolutions;
        private Text modeValue, resValue, applyHint;
        /// <summary>
        /// Taken in Build before focus moves to Done, and restored on close so keyboard or gamepad
        /// focus goes back.
        /// </summary>
        private GameObject previouslySelected;
        private MenuSlideMotion motion;
        /// <summary>
        /// Set on the first Close so later calls are ignored while the panel slides out.
        /// </summary>
        private bool closing;

        public static event Action Closed;

        /// <summary>Истинно и во время закрытия панели.</summary>
        public bool IsTransitioning => closing || (motion != null && motion.IsAnimating);

        /// <summary>
        /// A second call returns the open panel instead of building another one.
        /// </summary>
        public static SettingsPanel Open(Font font)
        {
            if (open) return open;
            // The overlay canvas is created with sort order 900.
            var canvas = UiKit.OverlayCanvas("Settings (runtime)", 900);
            var panel = canvas.gameObject.AddComponent<SettingsPanel>();
            panel.font = font != null ? font : UiKit.FontFrom(null);
            // Build runs before open is set and before the slide motion is made.
            panel.Build(canvas.transform as RectTransform);
            open = panel;
            panel.motion = MenuSlideMotion.For(panel.gameObject);
            panel.motion.Show();
            return panel;
        }

        public static void CloseAll()
        {
            if (open) open.Close();
        }

        public void Close()
        {
            // Ignored while closing or while the motion still animates, so a Close during the
            // opening slide does nothing.
            if (closing || (motion != null && motion.IsAnimating)) return;
            closing = true;
            // Saved before the slide-out, so the values are stored even if the object is destroyed
            // mid-animation.
            GameSettings.Save();
            motion.Hide(() =>
            {
                // Cleared only if it still points at this panel.
                if (open == this) open = null;
                if (EventSystem.current && previouslySelected) EventSystem.current.SetSelectedGameObject(previouslySelected);
                Destroy(gameObject);
                // Unity destroys the object at the end of the frame, so Closed handlers still run
                // in this frame.
                Closed?.Invoke();
            });
        }

        private void Build(RectTransform root)
        {
            if (EventSystem.current) previouslySelected = EventSystem.current.currentSelectedGameObject;

            // затемнение окна игры под панелью
            var dim = UiKit.Stretch(UiKit.Box("Dim", root));
            // A full-screen dark layer at 62% opacity; as an Image it also catches clicks meant
            // for the game beneath.
            dim.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.62f);

            var paper = UiKit.Panel("Paper", root, UiKit.Paper);
            UiKit.Place(paper.rectTransform, new Vector2(.5f, .5f), Vector2.zero, new Vector2(820f, 740f));
            UiKit.Border(paper.gameObject, new Color(.36f, .25f, .13f), 3f);
            UiKit.Ink3D(paper.gameObject, 8f);
            var content = paper.transform;

            UiKit.Place(UiKit.Label("Title", content, font, "НАСТРОЙКИ", 46, UiKit.Ink, TextAnchor.MiddleCenter).rectTransform,
                new Vector2(.5f, 1f), new Vector2(0f, -60f), new Vector2(700f, 70f));

            // A vertical cursor: each row helper draws at y and then moves it down by its own
            // height (Section 58, VolumeRow 62, Cycler 64).
            float y = -140f;
            Section(content, "Звук", ref y);
            VolumeRow(content, "Общая громкость", GameSettings.Master, v => GameSettings.Master = v, ref y);
            VolumeRow(content, "Музыка", GameSettings.Music, v => GameSettings.Music = v, ref y);
            VolumeRow(content, "Звуки", GameSettings.Sfx, v => GameSettings.Sfx = v, ref y);

            // An extra gap between the Sound and Screen sections.
            y -= 18f;
            Section(content, "Экран", ref y);
            resolutions = GameSettings.Resolutions();
            var mode = Screen.fullScreenMode;
            // FindIndex gives -1 when the current mode is not in the list, and the check below
            // falls back to the first entry.
            modeIndex = Array.FindIndex(GameSettings.DisplayModes, m => m.Mode == mode);
            if (modeIndex < 0) modeIndex = 0;
            // In a fullscreen mode other than Windowed, the monitor's current resolution replaces
            // the window size as the value to match.
            var size = new Vector2Int(Screen.width, Screen.height);
            if (mode != FullScreenMode.Windowed && Screen.fullScreen)
                size = new Vector2Int(Screen.currentResolution.width, Screen.currentResolution.height);
            // Preselects the listed resolution nearest to the current one, since the exact size
            // may not be in the list.
            resIndex = Closest(size);

            // Both arrows wrap around through Step, and the Cycler refreshes the labels after each
            // press.
            modeValue = Cycler(content, "Режим",
                () => Step(ref modeIndex, -1, GameSettings.DisplayModes.Length),
                () => Step(ref modeIndex, 1, GameSettings.DisplayModes.Length), ref y);
            resValue = Cycler(content, "Разрешение",
                () => Step(ref resIndex, -1, resolutions.Count),
                () => Step(ref resIndex, 1, resolutions.Count), ref y);
            RefreshScreenTexts();

            var apply = UiKit.MakeButton("Apply", content, font, "Применить экран", 28, ApplyScreen);
            // Apply and Done share a row 20 units below the last cycler, offset left and right of
            // center.
            UiKit.Place(apply.transform as RectTransform, new Vector2(.5f, 1f), new Vector2(-150f, y - 20f), new Vector2(280f, 66f), new Vector2(.5f, 1f));
            var close = UiKit.MakeButton("Close", content, font, "Готово", 30, Close);
            UiKit.Place(close.transform as RectTransform, new Vector2(.5f, 1f), new Vector2(160f, y - 20f), new Vector2(240f, 66f), new Vector2(.5f, 1f));

            // The hint shows text only in the editor, where the screen mode does not change; in a
            // build it stays empty until Apply is pressed.
            applyHint = UiKit.Label("Hint", content, font,
                Application.isEditor ? "В редакторе Unity режим экрана не меняется — проверьте в сборке." : "",
                20, UiKit.InkSoft, TextAnchor.MiddleCenter);
            UiKit.Place(applyHint.rectTransform, new Vector2(.5f, 0f), new Vector2(0f, 22f), new Vector2(760f, 30f));

            HoverTooltip.Attach(apply.gameObject, () => "Сохранить режим окна и разрешение");
            // Focus starts on Done, so pressing submit right away closes the panel.
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(close.gameObject);
        }

        private void Section(Transform parent, string title, ref float y)
        {
            UiKit.Place(UiKit.Label(title, parent, font, title.ToUpperInvariant(), 26, UiKit.InkSoft, TextAnchor.MiddleLeft).rectTransform,
                new Vector2(.5f, 1f), new Vector2(0f, y), new Vector2(700f, 40f), new Vector2(.5f, .5f));
            var rule = UiKit.Box("Rule", parent).gameObject.AddComponent<Image>();
            rule.color = new Color(.45f, .34f, .2f, .5f);
            rule.raycastTarget = false;
            UiKit.Place(rule.rectTransform, new Vector2(.5f, 1f), new Vector2(0f, y - 22f), new Vector2(700f, 2f));
            // Moves the cursor past the title and its rule line.
            y -= 58f;
        }

        private void VolumeRow(Transform parent, string title, float value, Action<float> set, ref float y)
        {
            UiKit.Place(UiKit.Label(title, parent, font, title, 28, UiKit.Ink, TextAnchor.MiddleLeft).rectTransform,
                new Vector2(.5f, 1f), new Vector2(-205f, y), new Vector2(290f, 50f));
            var percent = UiKit.Label("Value", parent, font, Pct(value), 26, UiKit.InkSoft, TextAnchor.MiddleRight);
            UiKit.Place(percent.rectTransform, new Vector2(.5f, 1f), new Vector2(305f, y), new Vector2(90f, 50f));
            // The slider callback writes the setting and updates the percentage label on every
            // change.
            var slider = UiKit.MakeSlider(title + " slider", parent, value, v => { set(v); percent.text = Pct(v); });
            UiKit.Place(slider.transform as RectTransform, new Vector2(.5f, 1f), new Vector2(85f, y), new Vector2(330f, 40f));
            y -= 62f;
        }

        private Text Cycler(Transform parent, string title, UnityAction prev, UnityAction next, ref float y)
        {
            UiKit.Place(UiKit.Label(title, parent, font, title, 28, UiKit.Ink, TextAnchor.MiddleLeft).rectTransform,
                new Vector2(.5f, 1f), new Vector2(-205f, y), new Vector2(290f, 50f));
            var left = UiKit.MakeButton("Prev", parent, font, "‹", 34, () => { prev(); RefreshScreenTexts(); });
            UiKit.Place(left.transform as RectTransform, new Vector2(.5f, 1f), new Vector2(-50f, y), new Vector2(56f, 50f));
            var right = UiKit.MakeButton("Next", parent, font, "›", 34, () => { next(); RefreshScreenTexts(); });
            UiKit.Place(right.transform as RectTransform, new Vector2(.5f, 1f), new Vector2(320f, y), new Vector2(56f, 50f));
            var value = UiKit.Label("Value", parent, font, "", 28, UiKit.Ink, TextAnchor.MiddleCenter);
            UiKit.Place(value.rectTransform, new Vector2(.5f, 1f), new Vector2(135f, y), new Vector2(300f, 50f));
            y -= 64f;
            return value;
        }

        /// <summary>
        /// Adding count before the modulo keeps the result non-negative: index 0, delta -1, count 3
        /// gives (0-1+3)%3 = 2. A count of 0 leaves the index unchanged.
        /// </summary>
        private static void Step(ref int index, int delta, int count)
        {
            if (count <= 0) return;
            index = (index + delta + count) % count;
        }

        /// <summary>
        /// Picks the entry with the smallest |dx|+|dy|, and on a tie keeps the earlier one. For a
        /// size of 1366×768, 1280×720 scores 86+48=134 and 1920×1080 scores 554+312=866, so
        /// 1280×720 wins. An empty list returns 0.
        /// </summary>
        private int Closest(Vector2Int size)
        {
            int best = 0;
            long diff = long.MaxValue;
            for (int i = 0; i < resolutions.Count; i++)
            {
                long d = Mathf.Abs(resolutions[i].x - size.x) + Mathf.Abs(resolutions[i].y - size.y);
                if (d < diff) { diff = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Writes the labels from the current indices; it runs once after Build and again after
        /// every arrow press.
        /// </summary>
        private void RefreshScreenTexts()
        {
            modeValue.text = GameSettings.DisplayModes[modeIndex].Label;
            var size = resolutions[resIndex];
            resValue.text = $"{size.x} × {size.y}";
        }

        private void ApplyScreen()
        {
            // Mode and resolution are applied together, from the indices as they stand.
            GameSettings.ApplyScreen(GameSettings.DisplayModes[modeIndex].Mode, resolutions[resIndex]);
            if (applyHint && !Application.isEditor) applyHint.text = "Режим экрана применён.";
        }

        /// <summary>
        /// Rounds to a whole percent, e.g. 0.456 → 45.6 → "46%".
        /// </summary>
        private static string Pct(float v) => Mathf.RoundToInt(v * 100f) + "%";

        /// <summary>
        /// Covers destruction without Close, such as a scene unload, so IsOpen does not keep
        /// pointing at a dead panel.
        /// </summary>
        private void OnDestroy()
        {
            if (open == this) open = null;
        }
    }
}
