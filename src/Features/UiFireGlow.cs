/*
 * Draws a pulsing glow behind a UI Graphic by creating a separate Image beside it under the same
 * parent, using the shared UIGlow material and the SoftDot sprite. Attach adds or reuses the
 * component on a target and sets its look, and Start builds the glow Image once. Sync runs every
 * LateUpdate and keeps the glow just behind the target (or `under`), sizes and places it from the
 * target's rect, and fades it by intensity, charge and the breathing light.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Solnorel.Features
{
    /// <summary>Дышащее оранжевое сияние UI позади любого Graphic-а.
    /// Свой соседний Image с материалом UIGlow и мягкой точкой; цвет задаётся полем <see cref="color"/>.</summary>
    public sealed class UiFireGlow : MonoBehaviour
    {
        public Graphic target;
        [Tooltip("Если задано — сияние рисуется под этим элементом (например, под корпусом фонаря), иначе под целью.")]
        public Transform under;
        public Color color = new Color(1.00f, 0.62f, 0.26f);
        [Range(0f, 3f)] public float intensity = 0.45f;
        [Tooltip("Размер сияния относительно элемента.")]
        public Vector2 scale = new Vector2(1.5f, 2.2f);
        [Tooltip("Минимальный размер сияния, пикселей.")]
        public float minSize = 60f;
        [Range(0f, 1f)] public float pulse = 0.12f;
        [Tooltip("0..1 — например, заряд факела: тусклее при малом огне.")]
        [Range(0f, 1f)] public float charge = 1f;

        private Image glow;
        private float phase;
        private static Material material;

        public static UiFireGlow Attach(Graphic target, Color color, float intensity, Vector2 scale)
        {
            if (!target) return null;
            // An existing glow on the target is reused, so repeated calls only update its
            // settings.
            var glow = target.GetComponent<UiFireGlow>();
            if (!glow) glow = target.gameObject.AddComponent<UiFireGlow>();
            glow.target = target;
            glow.color = color;
            glow.intensity = intensity;
            glow.scale = scale;
            return glow;
        }

        private void Start()
        {
            if (!target) target = GetComponent<Graphic>();
            // The glow is created as a sibling of the target, so a target without a parent leaves
            // the component disabled.
            if (!target || !target.transform.parent) { enabled = false; return; }
            // The material is loaded on first use and shared by every glow.
            if (!material) material = Resources.Load<Material>("FX/UIGlow");

            var go = new GameObject("Fire glow", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(target.transform.parent, false);
            glow = go.GetComponent<Image>();
            glow.sprite = UiKit.SoftDot;
            glow.material = material;
            glow.raycastTarget = false;
            var rt = glow.rectTransform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);

            // Фаза дыхания раскидывает блики разных сияний, чтобы они не мигали синхронно.
            phase = (GetInstanceID() & 0xff) * 0.031f;
            Sync();
        }

        private void LateUpdate() => Sync();

        // LateUpdate stops with this component or its target, so the sibling glow is hidden with
        // them; the next Sync shows it again.
        private void OnDisable()
        {
            if (glow) glow.gameObject.SetActive(false);
        }

        private void Sync()
        {
            if (!glow) return;
            bool visible = target && target.isActiveAndEnabled && intensity > 0f;
            if (glow.gameObject.activeSelf != visible) glow.gameObject.SetActive(visible);
            if (!visible) return;

            var r = target.rectTransform;
            if (glow.transform.parent != r.parent) glow.transform.SetParent(r.parent, false);
            // Сияние сидит прямо перед `under` (корпусом), если он сосед цели, иначе перед самой целью.
            var anchor = under && under.parent == r.parent ? under : r;
            int anchorIndex = anchor.GetSiblingIndex();
            int glowIndex = glow.transform.GetSiblingIndex();
            // Moves the glow directly before the anchor so it is drawn beneath it. If the glow
            // comes earlier, taking it out shifts the anchor down by one, hence anchorIndex - 1.
            // With the anchor at 5, a glow at 2 goes to 4 and the anchor stays at 5; a glow at 7
            // goes to 5 and pushes the anchor to 6.
            if (glowIndex != anchorIndex - 1) glow.transform.SetSiblingIndex(glowIndex < anchorIndex ? anchorIndex - 1 : anchorIndex);

            // Only localScale.x scales both axes. A 40×80 rect with scale (1.5, 2.2) gives 60×176,
            // and minSize 60 then raises any smaller side to 60.
            Vector2 size = Vector2.Scale(r.rect.size, scale) * r.localScale.x;
            size = Vector2.Max(size, Vector2.one * minSize);
            float breath = FlameDance.Light(FlameDance.Clock, phase, pulse);
            glow.rectTransform.sizeDelta = size * (1f + (breath - 1f) * 0.5f);        // дыхание на ~половину амплитуды света
            glow.rectTransform.localPosition = r.localPosition
                + (Vector3)Vector2.Scale(r.rect.center, r.localScale);                 // геометрический центр пивотного ректа

            // charge maps to a factor from 0.35 to 1, so a spent torch still glows. Target alpha
            // 1, intensity 0.45, charge 0 and breath 1 give alpha 0.1575.
            float a = target.color.a * intensity * Mathf.Lerp(0.35f, 1f, charge) * breath;
            glow.color = new Color(color.r, color.g, color.b, Mathf.Clamp01(a));
        }

        private void OnDestroy()
        {
            // The glow object is not a child of this one, so it has to be destroyed explicitly.
            if (glow) Destroy(glow.gameObject);
        }
    }
}
