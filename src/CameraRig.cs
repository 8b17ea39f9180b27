using System.Collections;
using UnityEngine;

namespace Solnorel
{
    /// <summary>
    /// Ортографическая камера ночи: плавно берёт вид ночи в кадр, трясётся от ударов
    /// и коротко наезжает при зажжении фонарей.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public class CameraRig : MonoBehaviour
    {
        [Tooltip("За сколько секунд камера переезжает к новому кадру.")]
        public float focusTime = 0.8f;
        [Tooltip("Размах тряски при силе 1, юниты.")]
        public float shakeAmplitude = 0.3f;
        [Tooltip("Сколько затихает тряска силы 1, сек.")]
        public float shakeTime = 0.45f;
        [Tooltip("Сколько длится наезд, сек.")]
        public float punchTime = 0.3f;

        private Camera cam;
        private Vector3 basePos;
        private float baseSize = 5f;
        private float trauma, punch, punchAge;
        private Coroutine move;

        private Camera Cam => cam != null ? cam : cam = GetComponent<Camera>();

        private void Awake()
        {
            basePos = transform.position;
            baseSize = Cam.orthographicSize;
        }

        /// <summary>Берёт frame в кадр целиком при текущем соотношении сторон.</summary>
        public void Focus(Bounds frame, bool instant)
        {
            // The frame fits on both axes: its half height, or its half width over the aspect.
            float aspect = Cam.aspect > 0f ? Cam.aspect : 16f / 9f;
            float size = Mathf.Max(frame.extents.y, frame.extents.x / aspect);
            var pos = new Vector3(frame.center.x, frame.center.y, transform.position.z);
            if (move != null) StopCoroutine(move);
            move = null;
            if (instant || !isActiveAndEnabled) { basePos = pos; baseSize = size; Apply(); }
            else move = StartCoroutine(Move(pos, size));
        }

        private IEnumerator Move(Vector3 pos, float size)
        {
            Vector3 p0 = basePos;
            float s0 = baseSize;
            for (float e = 0f; e < focusTime; e += Time.deltaTime)
            {
                float k = Juice.EaseInOutSine(e / focusTime);
                basePos = Vector3.Lerp(p0, pos, k);
                baseSize = Mathf.Lerp(s0, size, k);
                yield return null;
            }
            basePos = pos;
            baseSize = size;
            move = null;
        }

        /// <summary>Тряска силой 0..1; более слабая не перебивает идущую.</summary>
        public void Shake(float strength) => trauma = Mathf.Max(trauma, Mathf.Clamp01(strength));

        /// <summary>Короткий наезд: кадр сужается на долю amount и возвращается.</summary>
        public void Punch(float amount)
        {
            punch = amount;
            punchAge = 0f;
        }

        private void LateUpdate()
        {
            trauma = Mathf.Max(0f, trauma - Time.deltaTime / Mathf.Max(0.01f, shakeTime));
            punchAge += Time.deltaTime;
            Apply();
        }

        private void Apply()
        {
            // Squared strength keeps light knocks subtle; Perlin noise minus 0.5 lies in -0.5..0.5.
            float a = 2f * shakeAmplitude * trauma * trauma;
            float t = Time.time * 30f;
            transform.position = basePos + new Vector3((Mathf.PerlinNoise(t, 0.3f) - 0.5f) * a,
                (Mathf.PerlinNoise(0.7f, t) - 0.5f) * a, 0f);
            float k = punchAge / Mathf.Max(0.01f, punchTime);
            Cam.orthographicSize = baseSize * (1f - (k < 1f ? punch * Mathf.Sin(k * Mathf.PI) : 0f));
        }
    }
}
