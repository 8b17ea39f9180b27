/*
 * Shows the lamp table: labels, a lit/total counter, one dot per lamp, and the moves, optimum and
 * spent values. Labels are set even outside play; everything else is set only in play. Dots are
 * created from the prefab as needed and kept, and surplus dots left from a larger earlier night
 * are hidden. Each dot's sprite follows its lit bit, and its size marks grand lamps.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solnorel.UI
{
    /// <summary>
    /// Таблица «Лампы»: точечная диаграмма горящих фонарей и три числа партии.
    /// Точек столько, сколько ламп на ночи.
    /// </summary>
    public class LampsPanelView : ControllerListener
    {
        public TMP_Text kicker;
        public TMP_Text count;
        [Tooltip("Куда ставить точки фонарей.")]
        public Transform dotsRoot;
        [Tooltip("Префаб точки (Image).")]
        public Image dotPrefab;
        public Sprite dotOn;
        public Sprite dotOff;
        public float dotSize = 16f;
        public float grandDotSize = 22f;
        public TMP_Text movesLabel;
        public TMP_Text movesValue;
        public TMP_Text optimumLabel;
        public TMP_Text optimumValue;
        public TMP_Text spentLabel;
        public TMP_Text spentValue;

        public Color valueColor = new Color(0.93f, 0.88f, 0.78f);
        public Color accentColor = new Color(1f, 0.84f, 0.6f);
        public Color overColor = new Color(0.86f, 0.38f, 0.28f);
        public string totalColor = "#8A7F70";

        readonly List<Image> dots = new();

        protected override void OnRefresh()
        {
            SetText(kicker, Texts.lampsKicker);
            SetText(movesLabel, Texts.chipMoves);
            SetText(optimumLabel, Texts.chipOptimum);
            SetText(spentLabel, Texts.chipSpent);
            if (!InPlay) return;

            var map = controller.Map;
            var state = controller.State;
            SetText(count, $"{GameState.PopCount(state.lit)}<color={totalColor}>/{map.LampCount}</color>");

            if (dotsRoot != null && dotPrefab != null)
            {
                while (dots.Count < map.LampCount) dots.Add(Instantiate(dotPrefab, dotsRoot));
                // Loops over every created dot, not just the current lamp count, so that surplus
                // dots get turned off.
                for (int i = 0; i < dots.Count; i++)
                {
                    var used = i < map.LampCount;
                    dots[i].gameObject.SetActive(used);
                    if (!used) continue;
                    var lit = GameState.Has(state.lit, i);
                    // Dot i maps to a node through lampNodes, so the dot order follows the map's
                    // lamp list.
                    var grand = map.nodes[map.lampNodes[i]].lamp == LampKind.Grand;
                    dots[i].sprite = lit ? dotOn : dotOff;
                    var s = grand ? grandDotSize : dotSize;
                    dots[i].rectTransform.sizeDelta = new Vector2(s, s);
                }
            }

            SetText(movesValue, state.moves.ToString());
            SetText(optimumValue, controller.Optimum.ToString());
            // A negative spent value shows as 0 through Mathf.Max.
            SetText(spentValue, Mathf.Max(0, state.spent).ToString());
            if (movesValue != null) movesValue.color = valueColor;
            if (optimumValue != null) optimumValue.color = accentColor;
            // Spent takes overColor once it exceeds the optimum. For example, with optimum 12,
            // spent 13 gets overColor while spent 12 keeps accentColor.
            if (spentValue != null)
                spentValue.color = state.spent > controller.Optimum ? overColor : accentColor;
        }
    }
}
