/*
 * Shows a rising, fading label. Show fills in the text and color, then Run moves the object up by
 * rise over lifetime, pops its scale in during the first 15% of that time, and destroys the object
 * at the end.
 */
using System.Collections;
using UnityEngine;

namespace Solnorel
{
    public class Floater : MonoBehaviour
    {
        public TMPro.TMP_Text label;
        public float rise = 0.7f;
        public float lifetime = 1.15f;

        public void Show(string text, Color color)
        {
            if (label == null) label = GetComponentInChildren<TMPro.TMP_Text>();
            if (label != null)
            {
                label.text = text;
                label.color = color;
            }
            StartCoroutine(Run());
        }

        private IEnumerator Run()
        {
            Vector3 start = transform.position;
            Vector3 s0 = transform.localScale;
            for (float e = 0f; e < lifetime; e += Time.deltaTime)
            {
                float t = e / lifetime;
                transform.position = start + Vector3.up * (rise * Juice.EaseOutCubic(t));
                transform.localScale = s0 * (t < 0.15f ? Juice.EaseOutBack(t / 0.15f) : 1f);
                // The label stays fully opaque until 60% of lifetime and then fades linearly, so
                // at t = 0.8 alpha is 1 - 0.2 / 0.4 = 0.5.
                if (label != null) label.alpha = t < 0.6f ? 1f : 1f - (t - 0.6f) / 0.4f;
                yield return null;
            }
            Destroy(gameObject);
        }
    }
}
