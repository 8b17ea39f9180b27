/*
 * Rocks the object around the local rotation and position captured in Awake. Each frame the z
 * angle and the position offset follow sines of time plus a random phase, so several copies fall
 * out of step.
 */
using UnityEngine;

namespace Solnorel
{
    /// <summary>Покачивание объекта вокруг исходной позы (самолёт в облаках). Без физики.</summary>
    public class Sway : MonoBehaviour
    {
        [Tooltip("Угол покачивания, градусы.")] public float angle = 2f;
        public float angleSpeed = 1.3f;

        [Tooltip("Смещение туда-обратно, юниты.")] public Vector2 drift = Vector2.zero;
        public float driftSpeed = 0.3f;

        private Quaternion baseRot;
        private Vector3 basePos;
        private float phase;

        private void Awake()
        {
            baseRot = transform.localRotation;
            basePos = transform.localPosition;
            phase = Random.value * 10f;
        }

        private void Update()
        {
            float t = Time.time + phase;
            // A zero angle or zero drift leaves that part of the transform free for other code.
            if (angle != 0f)
                transform.localRotation = baseRot * Quaternion.Euler(0f, 0f, Mathf.Sin(t * angleSpeed) * angle);
            if (drift != Vector2.zero)
                transform.localPosition = basePos + (Vector3)(drift * Mathf.Sin(t * driftSpeed));
        }
    }
}
