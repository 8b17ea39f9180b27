/*
 * Gives a UI element a springy scale reaction to the pointer: hover grows it, press shrinks it,
 * and pressing a non-interactable element starts a short rotation shake instead. The handlers only
 * set target and shake. Update moves the scale toward the target with a damped spring in unscaled
 * time, so it also runs while the game is paused.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Solnorel.UI
{
    /// <summary>Кнопкам — воздух: наведение, прижатие, отказ.</summary>
    public class ButtonJuice : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        public float hoverScale = 1.06f;
        public float pressScale = 0.92f;
        public float speed = 18f;

        private Selectable selectable;
        private Vector3 baseScale;
        private float target = 1f, current = 1f, velocity, shake;
        private bool hover;

        private void Awake()
        {
            selectable = GetComponent<Selectable>();
            baseScale = transform.localScale;
        }

        private void OnDisable()
        {
            hover = false;
            // Resets to the scale read in Awake and clears all motion, so a button hidden
            // mid-press reappears at rest.
            target = current = 1f;
            velocity = shake = 0f;
            transform.localScale = baseScale;
        }

        public void OnPointerEnter(PointerEventData e) { hover = true; target = Interactable ? hoverScale : 1f; }
        public void OnPointerExit(PointerEventData e) { hover = false; target = 1f; }
        public void OnPointerDown(PointerEventData e)
        {
            if (Interactable) target = pressScale;
            else shake = 1f;
        }
        public void OnPointerUp(PointerEventData e) { target = hover && Interactable ? hoverScale : 1f; }

        /// <summary>
        /// Without a Selectable the element counts as interactable.
        /// </summary>
        private bool Interactable => selectable == null || selectable.IsInteractable();

        private void Update()
        {
            float dt = Time.unscaledDeltaTime;
            // пружина к цели
            velocity += (target - current) * speed * speed * dt;
            // Velocity is multiplied by exp(-1.1·speed·dt); at speed 18 and 60 fps about 72%
            // survives each frame.
            velocity *= Mathf.Exp(-speed * 0.55f * dt * 2f);
            current += velocity * dt;
            transform.localScale = baseScale * current;

            if (shake > 0f)
            {
                // shake falls from 1 to 0 in a third of a second and scales a 6° oscillation.
                shake = Mathf.Max(0f, shake - dt * 3f);
                transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(Time.unscaledTime * 50f) * 6f * shake);
            }
            else if (transform.localRotation != Quaternion.identity) transform.localRotation = Quaternion.identity;
        }
    }
}
