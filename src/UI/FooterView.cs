/*
 * Fills the footer with lit lamps against the total, the controller's optimum and the level slack,
 * each value wrapped in a TextMeshPro color tag. It also picks which tip line to show.
 */
using TMPro;
using UnityEngine;

namespace Solnorel.UI
{
    /// <summary>
    /// Нижняя строка: сколько фонарей горит, какая цифра считается хорошей,
    /// и подсказка про swipe — до первого хода.
    /// </summary>
    public class FooterView : ControllerListener
    {
        public TMP_Text lamps;
        public TMP_Text optimum;
        public TMP_Text slack;
        public TMP_Text tip;
        public string valueColor = "#FFD79A";

        protected override void OnRefresh()
        {
            if (!InPlay) return;
            var map = controller.Map;
            var lit = GameState.PopCount(controller.State.lit);
            SetText(lamps, $"{Texts.footerLamps} <color={valueColor}>{lit}/{map.LampCount}</color>");
            SetText(optimum, $"{Texts.footerOptimum} <color={valueColor}>{controller.Optimum}</color>");
            SetText(slack, $"{Texts.footerSlack} <color={valueColor}>+{controller.Level.slack}</color>");

            // The upper-cased first-move tip shows only while no move has been made and the game
            // is still playing; otherwise the controls tip is shown.
            var firstMove = controller.State.moves == 0 && controller.Status == GameStatus.Playing;
            SetText(tip, firstMove ? Texts.firstMoveTip.ToUpperInvariant() : Texts.controlsTip);
        }
    }
}
