/*
 * Shows the end-of-night card over the board. OnRefresh works out visibility from the controller
 * and starts a fade only when visibility flips. It sets raycast blocking and interactivity on
 * every refresh. While the card is shown, it fills the kicker, title, body, stars, four stats and
 * buttons for a win or a loss. The card stays in the hierarchy and is hidden through CanvasGroup
 * alpha, so Fade and the visible flag together hold its shown state.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solnorel.UI
{
    /// <summary>
    /// Заметка об итоге после ночи: заголовок итога, звёзды, сравнение с оптимумом
    /// и кнопки. Сам блок всегда в сцене и скрыт прозрачностью, а не
    /// выключением объекта.
    /// </summary>
    public class ResultView : ControllerListener
    {
        public CanvasGroup group;
        public RectTransform card;
        public TMP_Text kicker;
        public TMP_Text title;
        public TMP_Text body;
        public GameObject starsRow;
        public Image[] stars = new Image[3];
        public Sprite starFull;
        public Sprite starEmpty;

        [Header("Цифры")]
        public TMP_Text stat1Label, stat1Value;
        public TMP_Text stat2Label, stat2Value;
        public TMP_Text stat3Label, stat3Value;
        public TMP_Text stat4Label, stat4Value;

        [Header("Кнопки")]
        public Button next;
        public TMP_Text nextLabel;
        public Button retry;
        public TMP_Text retryLabel;
        public Button undo;
        public TMP_Text undoLabel;
        public Button journal;
        public TMP_Text journalLabel;

        public Color wonKicker = new Color(1f, 0.77f, 0.39f);
        public Color lostKicker = new Color(0.86f, 0.38f, 0.28f);
        public float fadeTime = 0.35f;

        /// <summary>
        /// The last visibility requested; the new value is compared against it so a fade starts
        /// only on a change.
        /// </summary>
        bool visible;
        /// <summary>
        /// The running fade, stopped before a new one starts so two coroutines do not write alpha
        /// at once.
        /// </summary>
        Coroutine anim;

        protected override void OnRefresh()
        {
            // The card appears only in play, when the controller asks for it and the game is not
            // playing.
            var shouldShow = InPlay && controller.ResultVisible && controller.Status != GameStatus.Playing;
            if (shouldShow != visible)
            {
                visible = shouldShow;
                if (anim != null) StopCoroutine(anim);
                // An inactive component cannot start a coroutine, so in that case alpha jumps
                // straight to its end value.
                if (isActiveAndEnabled) anim = StartCoroutine(Fade(shouldShow));
                else if (group != null) group.alpha = shouldShow ? 1f : 0f;
            }

            if (group != null)
            {
                // Raycasts are blocked only while the card is shown, so the transparent card does
                // not take clicks meant for the board.
                group.blocksRaycasts = shouldShow;
                group.interactable = shouldShow;
            }
            if (!shouldShow) return;

            var level = controller.Level;
            var state = controller.State;
            var map = controller.Map;
            var won = controller.Status == GameStatus.Won;
            var earned = controller.Stars;
            // Perfect means a win with all three stars; it selects the perfect title and body.
            var perfect = won && earned == 3;
            var lit = GameState.PopCount(state.lit);

            SetText(kicker, won ? Texts.resultKickerWon : Texts.resultKickerLost);
            if (kicker != null) kicker.color = won ? wonKicker : lostKicker;
            SetText(title, won ? perfect ? Texts.resultTitlePerfect : Texts.resultTitleWon : Texts.resultTitleLost);

            var summary = won ? perfect ? Texts.resultBodyPerfect : Texts.resultBodyWon : Texts.resultBodyLost;
            // For example, 7 of 9 lamps lit gives left 2 and total 9 to the body template.
            summary = F(summary, "district", level.district,
                "left", map.LampCount - lit, "total", map.LampCount);
            if (won && controller.IsLastLevel) summary += "\n\n" + Texts.resultFinal;
            SetText(body, summary);

            SetActive(starsRow, won);
            for (int i = 0; i < stars.Length; i++)
                if (stars[i] != null) stars[i].sprite = i < earned ? starFull : starEmpty;

            SetText(stat1Label, Texts.statLamps);
            SetText(stat1Value, $"{lit}/{map.LampCount}");
            SetText(stat2Label, Texts.statMoves);
            SetText(stat2Value, state.moves.ToString());
            SetText(stat3Label, won ? Texts.statSpent : Texts.statFlame);
            // On a win the third stat is oil spent; on a loss it is the remaining flame. Both are
            // clamped at 0.
            SetText(stat3Value, won ? Mathf.Max(0, state.spent).ToString() : Mathf.Max(0, state.flame).ToString());
            SetText(stat4Label, Texts.statOptimum);
            SetText(stat4Value, controller.Optimum.ToString());

            // Next appears only after a win that is not on the last level. Undo appears only after
            // a loss when the controller can undo.
            SetActive(next != null ? next.gameObject : null, won && !controller.IsLastLevel);
            SetText(nextLabel, Texts.btnNext);
            SetText(retryLabel, won ? Texts.btnRetry : Texts.btnNewTorch);
            SetActive(undo != null ? undo.gameObject : null, !won && controller.CanUndo);
            SetText(undoLabel, Texts.btnUndoStep);
            SetText(journalLabel, Texts.btnToJournal);
        }

        IEnumerator Fade(bool show)
        {
            if (group == null) yield break;
            var from = group.alpha;
            var to = show ? 1f : 0f;
            // Uses unscaled time, so the fade still runs if the time scale is 0. With fadeTime
            // 0.35 at 60 fps, the loop takes about 21 frames.
            for (float t = 0; t < fadeTime; t += Time.unscaledDeltaTime)
            {
                var k = t / fadeTime;
                group.alpha = Mathf.Lerp(from, to, k);
                // The scale pop from 0.94 to 1 runs only when showing; hiding only fades.
                if (card != null && show)
                    card.localScale = Vector3.one * Mathf.Lerp(0.94f, 1f, Juice.EaseOutBack(k));
                yield return null;
            }
            // Snaps to the exact end values, because the loop exits before k reaches 1.
            group.alpha = to;
            if (card != null) card.localScale = Vector3.one;
            anim = null;
        }
    }
}
