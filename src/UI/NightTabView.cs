/*
 * Styles one night tab from the four values its caller passes. For the background, active wins
 * over open and locked. For the dot, done wins over active, then open, then locked. The number
 * uses the level's own number, or index plus one when no level is given, and only open tabs can be
 * pressed.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solnorel.UI
{
    /// <summary>
    /// Кружок ночи у кромки журнала: номер и точка под ним. Фоны активного,
    /// открытого и закрытого состояния задаются в инспекторе и меняют
    /// спрайт на Image.
    /// </summary>
    public class NightTabView : MonoBehaviour
    {
        public Button button;
        public Image background;
        public Image dot;
        public TMP_Text number;

        [Header("Номер")]
        public Color numberActive = new Color(1f, 0.92f, 0.8f);
        public Color numberNormal = new Color(0.6f, 0.55f, 0.48f);
        [Header("Фон")]
        public Sprite bgNormal;
        public Sprite bgActive;
        public Sprite bgLocked;
        [Header("Точка")]
        public Color dotDone = new Color(1f, 0.77f, 0.39f);
        public Color dotActive = new Color(0.93f, 0.88f, 0.78f, 0.75f);
        public Color dotOpen = new Color(0.40f, 0.36f, 0.32f);
        public Color dotLocked = new Color(0.25f, 0.22f, 0.20f, 0.7f);

        /// <summary>index — позиция в кампании; level может отсутствовать.</summary>
        public void Set(int index, LevelData level, bool active, bool open, bool done)
        {
            if (number != null)
            {
                // Index 0 with no level shows 1.
                number.text = level != null ? level.number.ToString() : (index + 1).ToString();
                number.color = active ? numberActive : numberNormal;
            }
            if (background != null)
            {
                var art = active ? bgActive : open ? bgNormal : bgLocked;
                // A missing sprite keeps the current one.
                if (art != null) background.sprite = art;
            }
            if (dot != null)
                dot.color = done ? dotDone : active ? dotActive : open ? dotOpen : dotLocked;
            if (button != null) button.interactable = open;
        }
    }
}
