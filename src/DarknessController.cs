using System.Collections;
using UnityEngine;

namespace Solnorel
{
    /// <summary>
    /// Тьма над картой: спрайт тени, из шейдера которого вырезаются дыры света (DarkHole),
    /// и чёрная шторка для переходов между ночами. Шторка сама поднимается, когда
    /// загружается ночь.
    /// </summary>
    public class DarknessController : MonoBehaviour
    {
        public GameController controller;
        [Tooltip("Тьма над картой (материал с дырами _Holes: xy — центр, z — радиус; _HoleCount).")]
        public SpriteRenderer shade;
        [Tooltip("Чёрная шторка поверх всего.")]
        public SpriteRenderer blackout;
        [Tooltip("За сколько секунд шторка поднимается с новой ночью.")]
        public float liftTime = 0.6f;

        private static readonly int HolesId = Shader.PropertyToID("_Holes");
        private static readonly int CountId = Shader.PropertyToID("_HoleCount");
        private readonly Vector4[] holes = new Vector4[64];
        private MaterialPropertyBlock mpb;
        private Coroutine fade;

        private void OnEnable()
        {
            if (controller == null) controller = FindFirstObjectByType<GameController>();
            if (controller != null) controller.LevelLoaded += OnLevelLoaded;
        }

        private void OnDisable()
        {
            if (controller != null) controller.LevelLoaded -= OnLevelLoaded;
        }

        private void OnLevelLoaded() => FadeBlackout(0f, liftTime);

        /// <summary>Ведёт непрозрачность шторки к target за seconds; корутину можно ждать.</summary>
        public Coroutine FadeBlackout(float target, float seconds)
        {
            if (fade != null) StopCoroutine(fade);
            fade = null;
            // An inactive object cannot run coroutines, so the blackout jumps to its target.
            if (!isActiveAndEnabled || seconds <= 0f) { Juice.SetAlpha(blackout, target); return null; }
            return fade = StartCoroutine(Fade(target, seconds));
        }

        private IEnumerator Fade(float target, float seconds)
        {
            float from = blackout != null ? blackout.color.a : target;
            for (float e = 0f; e < seconds; e += Time.deltaTime)
            {
                Juice.SetAlpha(blackout, Mathf.Lerp(from, target, e / seconds));
                yield return null;
            }
            Juice.SetAlpha(blackout, target);
            fade = null;
        }

        private void LateUpdate()
        {
            if (shade == null) return;
            // The shader array is fixed at 64 holes; unused slots are zeroed.
            int n = 0;
            foreach (var h in DarkHole.Active)
            {
                if (n == holes.Length) break;
                var p = h.transform.position;
                holes[n++] = new Vector4(p.x, p.y, h.radius * h.radiusScale, 0f);
            }
            for (int i = n; i < holes.Length; i++) holes[i] = Vector4.zero;
            mpb ??= new MaterialPropertyBlock();
            shade.GetPropertyBlock(mpb);
            mpb.SetVectorArray(HolesId, holes);
            mpb.SetFloat(CountId, n);
            shade.SetPropertyBlock(mpb);
        }
    }
}
