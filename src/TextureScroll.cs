/*
 * Scrolls the LineRenderer's main texture along the line at a steady speed, using the material
 * taken in Awake and destroying it in OnDestroy.
 */
using UnityEngine;

namespace Solnorel
{
    /// <summary>
    /// Сдвигает текстуру пунктира с постоянной скоростью — без «прыжков».
    /// </summary>
    [RequireComponent(typeof(LineRenderer))]
    public class TextureScroll : MonoBehaviour
    {
        public float speed = -0.6f;

        private LineRenderer line;
        private Material mat;
        private float offset;
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");

        private void Awake()
        {
            line = GetComponent<LineRenderer>();
            if (line != null) mat = line.material;        // инстанс, чтобы не тянуть общий .mat
        }

        private void Update()
        {
            if (mat == null || !mat.HasProperty(MainTex)) return;
            // Repeat keeps the offset within [0, 1), so a negative speed wraps from 0 to just
            // under 1 instead of growing without bound.
            offset = Mathf.Repeat(offset + speed * Time.deltaTime, 1f);
            mat.SetTextureOffset(MainTex, new Vector2(offset, 0f));
        }

        private void OnDestroy()
        {
            if (mat != null) Destroy(mat);
        }
    }
}
