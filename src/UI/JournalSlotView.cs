/*
 * Draws one journal row from a level, its unlock flag, its saved progress and texts passed in by
 * the caller. Locked rows show the locked text, hide the stars, show the lock icon, disable the
 * button and dim the group to lockedAlpha. Open rows show either the not-played text or the best
 * moves and cost.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solnorel.UI
{
    /// <summary>
    /// Одна строка журнала. Открытая — кнопка с заметкой о прогрессе;
    /// закрытая — тусклый замок без действия.
    /// </summary>
    public class JournalSlotView : MonoBehaviour
    {
        public Button button;
        public Image background;
        public Sprite bgOpen;
        public Sprite bgLocked;
        public TMP_Text number;
        public TMP_Text title;
        public TMP_Text district;
        public TMP_Text status;
        public Image[] stars = new Image[3];
        public Sprite starFull;
        public Sprite starEmpty;
        public GameObject lockIcon;
        public CanvasGroup group;
        [Range(0f, 1f)] public float lockedAlpha = 0.45f;

        public void Set(LevelData level, bool open, LevelProgress progress, GameTexts texts)
        {
            // Zero-padded to two digits, so level 7 shows as 07.
            if (number != null) number.text = level.number.ToString("00");
            if (title != null) title.text = level.title;
            if (district != null) district.text = level.district;

            if (status != null)
                status.text = !open
                    ? texts.locked
                    : progress == null
                        ? texts.notPlayed
                        : GameTexts.Format(texts.bestFormat,
                            "moves", progress.best, "cost", progress.spent);

            // With no progress, no star is full. With 2 stars and three images, indexes 0 and 1
            // get starFull and index 2 gets starEmpty.
            var earned = progress != null ? progress.stars : 0;
            for (int i = 0; i < stars.Length; i++)
            {
                if (stars[i] == null) continue;
                stars[i].gameObject.SetActive(open);
                stars[i].sprite = i < earned ? starFull : starEmpty;
            }

            if (lockIcon != null) lockIcon.SetActive(!open);
            if (background != null)
            {
                var art = open ? bgOpen : bgLocked;
                // A missing sprite leaves the current background in place instead of clearing it.
                if (art != null) background.sprite = art;
            }
            if (button != null) button.interactable = open;
            if (group != null) group.alpha = open ? 1f : lockedAlpha;
        }
    }
}
