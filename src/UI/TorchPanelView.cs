/*
 * Shows the torch panel: headings, the flame number against the torch size, and an oil fill, flame
 * scale and glow scale that ease toward the controller's flame fraction. OnRefresh only sets the
 * target and the text; Update moves the shown value toward the target each frame. Once the
 * fraction is at or below dyingBelow, the number takes dyingColor, and the dying label appears
 * while play continues.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solnorel.UI
{
    /// <summary>
    /// Фонарь смотрителя: заголовок, число масла и анимированное заполнение.
    /// Масло дотекает плавно, а когда его мало, число краснеет и появляется
    /// надпись о гаснущем фонаре.
    /// </summary>
    public class TorchPanelView : ControllerListener
    {
        public TMP_Text kicker;
        public TMP_Text flame;
        public TMP_Text torch;
        [Tooltip("Масло в стекле (Image Type = Filled, Vertical, снизу).")]
        public Image oil;
        [Tooltip("Пламя внутри фонаря — масштабируется.")]
        public RectTransform flameIcon;
        [Tooltip("Свечение вокруг фонаря — масштабируется.")]
        public RectTransform glow;
        public GameObject dyingLabel;
        public TMP_Text dyingText;

        public Color normalColor = new Color(1f, 0.84f, 0.6f);
        public Color dyingColor = new Color(0.86f, 0.38f, 0.28f);
        [Range(0f, 1f)] public float dyingBelow = 0.25f;
        public float animSpeed = 6f;

        /// <summary>
        /// The displayed fraction, which trails target; both start full.
        /// </summary>
        float shown = 1f;
        float target = 1f;
        Vector3 flameBase = Vector3.one;
        Vector3 glowBase = Vector3.one;

        void Awake() => ReadBase();

        /// <summary>
        /// Один раз запоминает базовый масштаб пламени и свечения —
        /// из Awake или при первом обновлении, что случится раньше.
        /// </summary>
        void ReadBase()
        {
            if (baseRead) return;
            if (flameIcon != null) flameBase = flameIcon.localScale;
            if (glow != null) glowBase = glow.localScale;
            baseRead = true;
        }
        /// <summary>
        /// Set once, so the base scales are captured before Update starts multiplying them.
        /// </summary>
        bool baseRead;

        protected override void OnRefresh()
        {
            ReadBase();
            SetText(kicker, Texts.torchKicker);
            SetText(dyingText, Texts.torchDying);
            if (!InPlay) return;

            target = controller.FlameFrac;
            var dying = target <= dyingBelow;
            SetText(flame, Mathf.Max(0, controller.State.flame).ToString());
            if (flame != null) flame.color = dying ? dyingColor : normalColor;
            SetText(torch, "/ " + controller.Torch);

            SetActive(dyingLabel, dying && controller.Status == GameStatus.Playing);
        }

        void Update()
        {
            // Easing that does not depend on frame rate. With animSpeed 6 and 1/60 s frames, each
            // frame closes about 9.5% of the remaining gap.
            shown = Mathf.Lerp(shown, target, 1f - Mathf.Exp(-animSpeed * Time.deltaTime));
            // The fill never drops below 0.04, so a trace of oil stays visible at zero flame.
            if (oil != null) oil.fillAmount = Mathf.Max(0.04f, shown);
            // At full flame the icon is 1.2 times its base scale, and at zero flame 0.4 times. The
            // glow below runs from 0.55 to 1.15 times its base.
            if (flameIcon != null) flameIcon.localScale = flameBase * (0.4f + shown * 0.8f);
            if (glow != null) glow.localScale = glowBase * (0.55f + shown * 0.6f);
        }
    }
}
