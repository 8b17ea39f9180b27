/*
 * Shows a memo of the mechanics present on the current night. One pass over the map nodes sets a
 * flag per mechanic, and each flag shows or hides its row. Each row's text is filled from the
 * rules whether the row is shown or not. The footer and hints lines then get the district, the
 * night number and the hint count.
 */
using TMPro;
using UnityEngine;

namespace Solnorel.UI
{
    /// <summary>
    /// Памятка смотрителя: перечисляет только то, что есть в текущей ночи,
    /// вместе со значениями из её правил. Строка скрывается, если
    /// механизма на доске нет.
    /// </summary>
    public class MemoView : ControllerListener
    {
        public TMP_Text kicker;
        public GameObject puddleRow;
        public TMP_Text puddleText;
        public GameObject ventRow;
        public TMP_Text ventText;
        public GameObject grandRow;
        public TMP_Text grandText;
        public GameObject bridgeRow;
        public TMP_Text bridgeText;
        public TMP_Text footer;
        public TMP_Text hints;

        protected override void OnRefresh()
        {
            SetText(kicker, Texts.memoKicker);
            if (!InPlay) return;

            var map = controller.Map;
            var rules = controller.Rules;
            // Flags build up with |=, so a single matching node is enough to turn a row on. An
            // empty node list hides all four rows.
            bool puddle = false, vent = false, grand = false, bridge = false;
            foreach (var node in map.nodes)
            {
                puddle |= node.kind == CellKind.Puddle;
                vent |= node.vent;
                grand |= node.lamp == LampKind.Grand;
                bridge |= node.kind == CellKind.Bridge;
            }

            SetActive(puddleRow, puddle);
            // The text is written even when its row is hidden, so it is already current if a later
            // night shows the row.
            SetText(puddleText, F(Texts.memoPuddle, "cost", rules.puddleCost));
            SetActive(ventRow, vent);
            SetText(ventText, F(Texts.memoVent, "gain", rules.ventGain));
            SetActive(grandRow, grand);
            SetText(grandText, F(Texts.memoGrand, "gain", rules.grandLampGain));
            SetActive(bridgeRow, bridge);
            SetText(bridgeText, Texts.memoBridge);

            SetText(footer, F(Texts.memoFooter,
                "district", controller.Level.district, "n", controller.Level.number));
            SetText(hints, F(Texts.memoHints, "count", controller.Hints));
        }
    }
}
