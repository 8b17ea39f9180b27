using UnityEngine;

namespace Solnorel
{
    /// <summary>
    /// Подгоняет фон под кадр: выравнивается по центру камеры и масштабируется так,
    /// чтобы закрывать весь кадр при любом соотношении сторон. Работает в редакторе и в плеере.
    /// </summary>
    [ExecuteAlways, RequireComponent(typeof(SpriteRenderer))]
    public class FitToCamera : MonoBehaviour
    {
        public Camera target;
        [Tooltip("Запас сверх кадра (на тряску).")] public float overscan = 1.15f;

        private SpriteRenderer sr;

        private void LateUpdate()
        {
            if (target == null) target = Camera.main;
            if (target == null || !target.orthographic) return;
            if (sr == null) sr = GetComponent<SpriteRenderer>();
            if (sr.sprite == null) return;

            float height = target.orthographicSize * 2f * overscan;
            float width = height * target.aspect;
            Vector3 spriteSize = sr.sprite.bounds.size;
            // Max of the two ratios makes the sprite cover the frame on both axes; e.g. a 16x9
            // view over a 10x10 sprite gives 1.6. The 0.01 floor avoids dividing by zero on a
            // degenerate sprite.
            float s = Mathf.Max(width / Mathf.Max(0.01f, spriteSize.x), height / Mathf.Max(0.01f, spriteSize.y));
            transform.localScale = new Vector3(s, s, 1f);

            Vector3 p = target.transform.position;
            // Only x and y follow the camera; z is kept so the backdrop stays at its own depth
            // behind the map.
            transform.position = new Vector3(p.x, p.y, transform.position.z);
        }
    }
}
