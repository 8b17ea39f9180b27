using UnityEngine;
using UnityEngine.UI;

namespace Solnorel.UI
{
    /// <summary>
    /// Кнопка звука: переключает <see cref="Sfx.Enabled"/> и показывает, включён ли звук.
    /// Спрайты задаются в инспекторе через <see cref="on"/>/<see cref="off"/> —
    /// скрипт сам ничего не рисует, только обновляет иконку.
    /// </summary>
    public class SoundToggleView : MonoBehaviour
    {
        public Image icon;
        public Sprite on;
        public Sprite off;

        /// <summary>Назначь на OnClick кнопки в инспекторе.</summary>
        public void Toggle() => Sfx.Enabled = !Sfx.Enabled;

        /// <summary>
        /// This view is not tied to the controller, so Sfx.Enabled is polled every frame; a change
        /// made elsewhere still shows.
        /// </summary>
        void Update()
        {
            // Каждый кадр сравнивает спрайт и трогает его только при смене.
            if (icon == null) return;
            var sprite = Sfx.Enabled ? on : off;
            if (icon.sprite != sprite) icon.sprite = sprite;
        }
    }
}
