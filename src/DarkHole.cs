using System.Collections.Generic;
using UnityEngine;

namespace Solnorel
{
    /// <summary>
    /// Дыра света во тьме ночи: DarknessController вырезает из темноты круг радиуса
    /// radius × radiusScale (юниты мира), а свечение Light растягивается на тот же круг.
    /// </summary>
    public class DarkHole : MonoBehaviour
    {
        /// <summary>Включённые дыры, которые темнота вырезает в этом кадре.</summary>
        public static readonly List<DarkHole> Active = new List<DarkHole>();

        [Tooltip("Радиус света, юниты мира.")]
        public float radius = 1.5f;
        [Tooltip("Множитель радиуса (им играет анимация зажжения).")]
        public float radiusScale = 1f;

        private SpriteRenderer glow;
        /// <summary>Свечение: спрайт на этом объекте или в детях; его цвет — цвет света.</summary>
        public SpriteRenderer Light => glow != null ? glow : glow = GetComponentInChildren<SpriteRenderer>(true);

        private void OnEnable() { Active.Add(this); ApplyRadius(); }
        private void OnDisable() => Active.Remove(this);
        // radiusScale is animated by writing the field, so the glow follows it every frame.
        private void LateUpdate() => ApplyRadius();

        public void ApplyRadius()
        {
            var light = Light;
            if (light == null || light.sprite == null) return;
            var t = light.transform;
            // The sprite's size and the parent's scale are divided out, so the glow's radius is in
            // world units.
            float parentScale = t.parent != null ? Mathf.Abs(t.parent.lossyScale.x) : 1f;
            float s = 2f * radius * radiusScale / Mathf.Max(0.01f, light.sprite.bounds.size.x * parentScale);
            t.localScale = new Vector3(s, s, 1f);
        }
    }
}
