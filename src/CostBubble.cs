using UnityEngine;

namespace Solnorel
{
    /// <summary>
    /// Цена пути над концом маршрута под курсором: число огня, тёплое, если огня хватает,
    /// и красное, если нет.
    /// </summary>
    public class CostBubble : MonoBehaviour
    {
        public TMPro.TMP_Text label;
        [Tooltip("Подложка (необязательно) — красится вместе с числом.")]
        public SpriteRenderer back;
        public Color affordableColor = new Color(1f, 0.84f, 0.6f);
        public Color tooDearColor = new Color(0.92f, 0.36f, 0.3f);

        public void Show(Vector3 at, int cost, bool affordable)
        {
            if (label == null) label = GetComponentInChildren<TMPro.TMP_Text>(true);
            transform.position = at;
            var color = affordable ? affordableColor : tooDearColor;
            if (label != null)
            {
                label.text = cost.ToString();
                label.color = color;
            }
            if (back != null) { color.a = back.color.a; back.color = color; }
            // Already shown, the bubble only moves; a fresh show lets an AppearPop on it pop in.
            if (!gameObject.activeSelf) gameObject.SetActive(true);
        }

        public void Hide()
        {
            if (gameObject.activeSelf) gameObject.SetActive(false);
        }
    }
}
