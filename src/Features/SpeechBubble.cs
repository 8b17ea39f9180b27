/*
 * Builds and drives a tutorial speech bubble: a paper sheet with a tail, border, body text, a
 * prompt line and its own audio source, placed under the HUD. Say sizes the sheet to the full
 * text, then Update types the text out at charsPerSecond on unscaled time while the bubble scales
 * and fades in, with a short blip every few characters. A click while typing shows the whole text,
 * and a click after that hides the bubble and raises Dismissed. Hide only deactivates the bubble,
 * without Dismissed, which is how a caller cancels a line.
 */
using System;
using Solnorel.PerspectiveLevels.ArtistUI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Solnorel.Features
{
    /// <summary>Пузырь реплики у портрета (хвост + лист + обводка), созданный в рантайме.
    /// Печатает текст посимвольно, первое нажатие сразу показывает весь текст, второе закрывает.
    /// Использование: Say / Dismissed, затем Hide().</summary>
    public sealed class SpeechBubble : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Counted on unscaled time, so typing goes on when Time.timeScale is zero.
        /// </summary>
        public float charsPerSecond = 48f;
        public event Action Dismissed;

        private Text body, more;
        private RectTransform panel;
        private CanvasGroup group;
        /// <summary>
        /// The whole line; shown is the fractional number of characters typed so far.
        /// </summary>
        private string full = "";
        private float shown;
        private bool typing;
        private AudioSource voice;
        private AudioClip blip;
        /// <summary>
        /// The typed-character count at the last blip, used to space the blips out.
        /// </summary>
        private int lastBlip;

        public static SpeechBubble Create(ArtistHud hud)
        {
            // Пузырь встаёт в зону «Future dialogue bubble space», а без неё — к левому верхнему углу HUD.
            RectTransform zone = Find(hud.transform, "Future dialogue bubble space") as RectTransform;
            var anchor = zone != null ? zone
                                      : (hud.topLeft != null ? hud.topLeft : hud.transform);
            var font = hud.nightTitle != null ? hud.nightTitle.font : UiKit.FontFrom(hud);
            var rect = UiKit.Box("Speech bubble (tutorial)", anchor);
            // Top-left anchor and pivot, so the position is an offset from the parent's top-left
            // corner: 30 up inside the zone, or 330 right and 40 down otherwise.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = zone != null ? new Vector2(0f, 30f) : new Vector2(330f, -40f);
            // The starting size; Say recomputes the height for each line.
            rect.sizeDelta = new Vector2(560f, 150f);
            var bubble = rect.gameObject.AddComponent<SpeechBubble>();
            bubble.panel = rect;
            // The CanvasGroup lets Update fade the sheet and all its children together.
            bubble.group = rect.gameObject.AddComponent<CanvasGroup>();

            // Хвост того же бумажного цвета; перекрывается телом листа.
            var tail = UiKit.Box("Tail", rect).gameObject.AddComponent<Image>();
            tail.sprite = UiKit.Tail;
            tail.color = UiKit.Paper;
            tail.raycastTarget = false;
            UiKit.Place(tail.rectTransform, new Vector2(0f, 1f), new Vector2(-34f, -26f), new Vector2(46f, 46f));
            UiKit.Border(tail.gameObject, new Color(.2f, .14f, .08f, .9f), 2f);

            var sheet = UiKit.Panel("Paper", rect, UiKit.Paper);
            UiKit.Stretch(sheet.rectTransform);
            UiKit.Border(sheet.gameObject, new Color(.2f, .14f, .08f, .9f), 3f);
            UiKit.Ink3D(sheet.gameObject, 6f);

            bubble.body = UiKit.Label("Text", sheet.transform, font, "", 27, UiKit.Ink, TextAnchor.UpperLeft);
            UiKit.Stretch(bubble.body.rectTransform);
            // The 50-unit bottom inset leaves room for the prompt line below the body text.
            bubble.body.rectTransform.offsetMin = new Vector2(26f, 50f);
            bubble.body.rectTransform.offsetMax = new Vector2(-24f, -18f);
            bubble.body.lineSpacing = 1.05f;

            bubble.more = UiKit.Label("More", sheet.transform, font, "щёлкни, чтобы продолжить ▸",
                19, UiKit.InkSoft, TextAnchor.LowerRight);
            UiKit.Stretch(bubble.more.rectTransform);
            bubble.more.rectTransform.offsetMin = new Vector2(20f, 10f);
            bubble.more.rectTransform.offsetMax = new Vector2(-22f, -10f);

            // Голос реплики: короткий звук при печати, звучит и во время паузы слушателя.
            bubble.voice = rect.gameObject.AddComponent<AudioSource>();
            bubble.voice.playOnAwake = false;
            bubble.voice.spatialBlend = 0f;
            bubble.voice.ignoreListenerPause = true;
            // With no profile or no speech clip, blip stays null and Update plays no sound.
            bubble.blip = NaturalAudioProfile.Current ? NaturalAudioProfile.Current.speech : null;

            // Stays hidden until the first Say.
            rect.gameObject.SetActive(false);
            return bubble;
        }

        /// <summary>
        /// Returns the first match in GetComponentsInChildren order, inactive objects included, or
        /// null if none matches.
        /// </summary>
        private static Transform Find(Transform root, string name)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        public void Say(string text, bool moreQueued)
        {
            full = text ?? "";
            shown = 0f;
            typing = true;
            lastBlip = 0;
            body.text = "";
            more.text = moreQueued ? "щёлкни — дальше ▸" : "щёлкни, чтобы закрыть ▸";
            // The prompt stays hidden until typing ends or a click skips it.
            more.enabled = false;
            // Размер листа по полному тексту — заранее, чтобы не «скакал» при печати.
            body.text = full;
            // The text is laid out in full to measure it, then cleared. Example: a preferred
            // height of 200 gives 284; 30 gives 114, clamped up to 120; 400 gives 484, clamped
            // down to 420.
            float h = body.preferredHeight + 84f;
            panel.sizeDelta = new Vector2(panel.sizeDelta.x, Mathf.Clamp(h, 120f, 420f));
            body.text = "";
            gameObject.SetActive(true);
            panel.localScale = Vector3.one * 0.85f;       // плавное появление в Update
            group.alpha = 0f;
        }

        private void Update()
        {
            // Scale eases toward 1 at a rate of dt×14 each frame, and alpha rises linearly to full
            // in about 1/6 s; both keep running after typing ends.
            panel.localScale = Vector3.Lerp(panel.localScale, Vector3.one, Time.unscaledDeltaTime * 14f);
            group.alpha = Mathf.MoveTowards(group.alpha, 1f, Time.unscaledDeltaTime * 6f);
            if (!typing) return;
            shown += Time.unscaledDeltaTime * charsPerSecond;
            // At 48 characters per second, 0.5 s gives shown = 24, so 24 characters are visible;
            // the count is capped at the text length.
            int count = Mathf.Min(full.Length, Mathf.FloorToInt(shown));
            body.text = full.Substring(0, count);
            // Звук не чаще чем раз в три напечатанных символа и не на пробелах.
            if (blip && voice && count - lastBlip >= 3 && count < full.Length && !char.IsWhiteSpace(full[count - 1]))
            {
                // The count < full.Length check leaves the last character silent, and full[count -
                // 1] is the character just typed. The volume follows the SFX setting.
                lastBlip = count;
                voice.pitch = 1f;
                voice.PlayOneShot(blip, 0.35f * GameSettings.Sfx);
            }
            // At the end of typing the prompt appears, and Update only animates from then on.
            if (count >= full.Length)
            {
                typing = false;
                more.enabled = true;
            }
        }

        public void Hide()
        {
            // Мгновенно: без анимации и без Dismissed.
            typing = false;
            gameObject.SetActive(false);
        }

        public void OnPointerClick(PointerEventData e)
        {
            // The first click skips the typing and shows the whole text and the prompt.
            if (typing)
            {
                typing = false;
                body.text = full;
                more.enabled = true;
                return;
            }
            // The second click hides the bubble before raising Dismissed, so a handler can call
            // Say again to show the next line.
            gameObject.SetActive(false);
            Dismissed?.Invoke();
        }
    }
}
