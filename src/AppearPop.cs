using System.Collections;
using UnityEngine;

namespace Solnorel
{
    /// <summary>
    /// Появление «хлопком»: при каждом включении объект вырастает из точки до своего масштаба,
    /// через delay секунд (так точки пути встают волной).
    /// </summary>
    public class AppearPop : MonoBehaviour
    {
        [Tooltip("Задержка перед появлением, сек.")]
        public float delay;
        [Tooltip("Длительность появления, сек.")]
        public float time = 0.22f;

        private Vector3 baseScale = Vector3.one;

        // Read once, so a pop cut short by disabling never becomes the new size.
        private void Awake() => baseScale = transform.localScale;

        private void OnEnable() => StartCoroutine(Pop());

        private IEnumerator Pop()
        {
            transform.localScale = Vector3.zero;
            if (delay > 0f) yield return new WaitForSeconds(delay);
            for (float e = 0f; e < time; e += Time.deltaTime)
            {
                transform.localScale = baseScale * Juice.EaseOutBack(e / time);
                yield return null;
            }
            transform.localScale = baseScale;
        }
    }
}
