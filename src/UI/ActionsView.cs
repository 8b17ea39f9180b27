/*
 * Drives the hint, undo, restart and journal buttons from the controller. OnRefresh sets their
 * localized labels and the hint cost, then, only in play, the interactable flags and the undo
 * counter. Update repeats the flag checks each frame and also disables hint while the controller
 * reports Walking.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solnorel.UI
{
    /// <summary>
    /// Кнопки действий: подсказка, отмена хода, заново и журнал.
    /// </summary>
    public class ActionsView : ControllerListener
    {
        public Button hint;
        public TMP_Text hintLabel;
        public TMP_Text hintCost;
        public Button undo;
        public TMP_Text undoLabel;
        public TMP_Text undoCount;
        public Button restart;
        public TMP_Text restartLabel;
        public Button journal;
        public TMP_Text journalLabel;

        protected override void OnRefresh()
        {
            SetText(hintLabel, Texts.btnHint);
            // The cost is substituted into the btnHintCost template under the key "cost".
            SetText(hintCost, F(Texts.btnHintCost, "cost", controller.Rules.hintCost));
            SetText(undoLabel, Texts.btnUndo);
            SetText(restartLabel, Texts.btnRestart);
            SetText(journalLabel, Texts.btnJournal);

            if (!InPlay) return;
            bool playing = controller.Status == GameStatus.Playing;
            // Hint needs strictly more flame than its cost, so flame equal to the cost keeps it
            // disabled.
            if (hint != null) hint.interactable = playing && controller.State.flame > controller.Rules.hintCost;
            if (undo != null) undo.interactable = controller.CanUndo;
            SetText(undoCount, controller.UndosLeft.ToString());
        }

        private void Update()
        {
            if (!InPlay) return;
            if (undo != null) undo.interactable = controller.CanUndo;
            if (hint != null)
                hint.interactable = controller.Status == GameStatus.Playing && !controller.Walking
                    && controller.State.flame > controller.Rules.hintCost;
        }
    }
}
