using TMPro;
using UnityEngine;

namespace Solnorel.UI
{
    /// <summary>
    /// Две строки над доской: «ночь N из M · район» и название с описанием.
    /// Доска подписана районом.
    /// </summary>
    public class HeaderView : ControllerListener
    {
        public TMP_Text kicker;
        public TMP_Text title;
        public TMP_Text blurb;
        public TMP_Text boardCaption;

        protected override void OnRefresh()
        {
            if (!InPlay) return;
            var level = controller.Level;
            // Template keys n, total and district must match the placeholders in nightKicker; the
            // district is shown in capitals here but not in the board caption.
            SetText(kicker, F(Texts.nightKicker,
                "n", level.number, "total", controller.LevelCount,
                "district", level.district.ToUpperInvariant()));
            SetText(title, level.title);
            SetText(blurb, level.blurb);
            SetText(boardCaption, F(Texts.boardCaption, "district", level.district));
        }
    }
}
