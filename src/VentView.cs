using System.Collections;
using UnityEngine;

namespace Solnorel
{
    /// <summary>
    /// Колодец выдоха: полный вентиль с свечением и опал после использования.
    /// Состояние — функция модели: LevelView выставляет его из Journey.SpentVents.
    /// </summary>
    public class VentView : MonoBehaviour
    {
        public GameObject full;
        public GameObject spent;
        [Tooltip("Холодное свечение газа, пока колодец не использован.")]
        public DarkHole hole;
        [Tooltip("Язык газового пламени — вспыхивает при использовании.")]
        public SpriteRenderer burst;

        public bool IsSpent { get; private set; }

        // The flare's true size, read when the first flare starts, so a flare cut short is put back.
        private Vector3? burstBase;

        public void SetSpent(bool used, bool animate)
        {
            IsSpent = used;
            if (full != null) full.SetActive(!used);
            if (spent != null) spent.SetActive(used);
            if (hole != null) hole.gameObject.SetActive(!used);
            if (burst != null)
            {
                // Any running flare is cancelled, hidden and given back its size, so repeated calls
                // never stack bursts.
                StopAllCoroutines();
                Juice.SetAlpha(burst, 0f);
                if (burstBase.HasValue) burst.transform.localScale = burstBase.Value;
                // The flare plays only when the vent becomes spent with animation asked for; it
                // stays hidden on a restore.
                if (used && animate && isActiveAndEnabled) StartCoroutine(Burst());
            }
        }

        private IEnumerator Burst()
        {
            const float D = 0.9f;
            var t = burst.transform;
            var s0 = burstBase ??= t.localScale;
            for (float e = 0f; e < D; e += Time.deltaTime)
            {
                float a = e / D;
                // встаёт с цоколя, пышет вверх — выдох колодца
                Juice.SetAlpha(burst, a < 0.15f ? a / 0.15f : 1f - (a - 0.15f) / 0.85f);
                // Width narrows to 70% while height eases from 50% to 160% within the first half.
                t.localScale = new Vector3(s0.x * (1f - 0.3f * a),
                    s0.y * (0.5f + 1.1f * Juice.EaseOutCubic(Mathf.Min(1f, a * 2f))), s0.z);
                yield return null;
            }
            Juice.SetAlpha(burst, 0f);
            // Scale is restored so the next burst starts from the same size.
            t.localScale = s0;
        }
    }
}
