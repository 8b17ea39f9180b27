using System.Collections;
using UnityEngine;

namespace Solnorel
{
    /// <summary>Маленькие твины без внешних твиннерок: кривые и корутины прямо на месте вызова.</summary>
    public static class Juice
    {
        // "перелёт" с возвратом — ощущение упругости
        public static float EaseOutBack(float t, float s = 1.70158f)
        {
            // Shifting t to t-1 gives 0 at t=0 and 1 at t=1, with an overshoot above 1 in between
            // whose size grows with s.
            t -= 1f;
            return t * t * ((s + 1f) * t + s) + 1f;
        }

        public static float EaseOutCubic(float t)
        {
            t = 1f - t;
            return 1f - t * t * t;
        }

        /// <summary>
        /// Maps 0..1 to 0..1 with zero slope at both ends.
        /// </summary>
        public static float EaseInOutSine(float t) => -(Mathf.Cos(Mathf.PI * t) - 1f) * 0.5f;

        /// <summary>Краткое увеличение по синусу: «прыжок» объекта.</summary>
        public static IEnumerator Pop(Transform t, Vector3 baseScale, float peak = 1.25f, float time = 0.35f)
        {
            if (t == null) yield break;
            for (float e = 0f; e < time; e += Time.deltaTime)
            {
                // The target can be destroyed between frames, so it is rechecked every iteration.
                if (t == null) yield break;
                float k = e / time;
                // The sine returns the scale to base at the end; the (1 - 0.35k) factor makes the
                // rise taller than the fall. With peak 1.25 at k=0.5 the scale is about 1.21.
                float s = 1f + (peak - 1f) * Mathf.Sin(k * Mathf.PI) * (1f - k * 0.35f);
                t.localScale = baseScale * s;
                yield return null;
            }
            // The loop may stop short of k=1, so the exact base scale is set at the end.
            if (t != null) t.localScale = baseScale;
        }

        public static IEnumerator Fade(SpriteRenderer r, float from, float to, float time)
        {
            if (r == null) yield break;
            for (float e = 0f; e < time; e += Time.deltaTime)
            {
                if (r == null) yield break;
                var c = r.color;
                c.a = Mathf.Lerp(from, to, e / time);
                r.color = c;
                yield return null;
            }
            // Final alpha is set exactly, since the loop ends before e reaches time.
            if (r != null) { var c = r.color; c.a = to; r.color = c; }
        }

        public static void SetAlpha(SpriteRenderer r, float a)
        {
            if (r == null) return;
            var c = r.color;
            c.a = a;
            r.color = c;
        }
    }

    /// <summary>
    /// «Зажжённый фонарь»: два состояния (потушен/горит), переключение с
    /// вспышкой и «распусканием» зоны света. Никакой физики.
    /// </summary>
    public class LampView : MonoBehaviour
    {
        [Tooltip("Что видно, пока фонарь не горит.")] public GameObject unlit;
        [Tooltip("Что видно, когда фонарь горит.")] public GameObject lit;
        [Tooltip("Свет вокруг горящего фонаря.")] public DarkHole hole;

        [Tooltip("Что «подпрыгивает» при зажжении (обычно корень фонаря).")]
        public Transform popTarget;
        [Tooltip("Вспышка при зажжении (необязательно).")] public SpriteRenderer flash;
        [Tooltip("Лучи при зажжении (необязательно).")] public SpriteRenderer rays;
        [Tooltip("Искры при зажжении (необязательно).")] public ParticleSystem sparks;

        public bool IsLit { get; private set; }
        public bool grand;

        private Vector3 popBase = Vector3.one;
        // True sizes of the flash and the rays, read when each first plays, so an overlapping or
        // stopped effect always returns to them.
        private Vector3? flashBase, raysBase;
        private Coroutine anim;
        private bool popBaseRead;

        private void Awake()
        {
            if (popTarget == null) popTarget = transform;
            // Base scale is read once in Awake so later pops always return to the true size, not a
            // size caught mid-animation.
            popBase = popTarget.localScale;
            popBaseRead = true;
        }

        public void SetLit(bool on, bool animate)
        {
            IsLit = on;
            if (unlit != null) unlit.SetActive(!on);
            if (lit != null) lit.SetActive(on);
            if (hole != null) hole.gameObject.SetActive(on);

            // Any running ignition or celebration is stopped with its pop, flash and rays, and
            // flash and rays are hidden at their true size, so rapid toggles never leave a
            // half-played effect.
            StopAllCoroutines();
            anim = null;
            if (flash != null) { Juice.SetAlpha(flash, 0f); if (flashBase.HasValue) flash.transform.localScale = flashBase.Value; }
            if (rays != null) { Juice.SetAlpha(rays, 0f); if (raysBase.HasValue) rays.transform.localScale = raysBase.Value; }

            // Coroutines cannot start on an inactive object, so in that case the lamp jumps
            // straight to its final state.
            if (on && animate && isActiveAndEnabled)
                anim = StartCoroutine(Ignite());
            else
            {
                if (hole != null) { hole.radiusScale = 1f; hole.ApplyRadius(); }
                // popBaseRead guards against restoring a default scale when SetLit runs before
                // Awake.
                if (popTarget != null && popBaseRead) popTarget.localScale = popBase;
            }
        }

        private IEnumerator Ignite()
        {
            if (popTarget == null) popTarget = transform;
            // The pop, flash and rays run as separate coroutines; only the light growth is tracked
            // in anim, and SetLit stops them all.
            StartCoroutine(Juice.Pop(popTarget, popBase, grand ? 1.30f : 1.22f, 0.38f));

            if (flash != null) StartCoroutine(FlashRoutine());
            if (rays != null) StartCoroutine(RaysRoutine());
            if (sparks != null) sparks.Play();

            // зона света «распускается» с перелётом
            for (float e = 0f; e < 0.55f; e += Time.deltaTime)
            {
                // An overshoot of 2.2 makes the light zone briefly grow past its full radius
                // before settling at 1.
                if (hole != null) hole.radiusScale = Juice.EaseOutBack(e / 0.55f, 2.2f);
                yield return null;
            }
            if (hole != null) hole.radiusScale = 1f;
            anim = null;
        }

        private IEnumerator RaysRoutine()
        {
            var t = rays.transform;
            Vector3 s0 = raysBase ??= t.localScale;
            for (float e = 0f; e < 0.7f; e += Time.deltaTime)
            {
                float k = e / 0.7f;
                Juice.SetAlpha(rays, (1f - k) * 0.85f);
                t.localScale = s0 * (0.3f + Juice.EaseOutCubic(k) * 1.2f);
                t.localRotation = Quaternion.Euler(0f, 0f, k * 40f);
                yield return null;
            }
            Juice.SetAlpha(rays, 0f);
            t.localScale = s0;
        }

        /// <summary>Короткий «праздничный» всплеск — без переключения состояний (финал, успех).</summary>
        public void Celebrate(float delay)
        {
            if (isActiveAndEnabled && IsLit) StartCoroutine(CelebrateRoutine(delay));
        }

        private IEnumerator CelebrateRoutine(float delay)
        {
            // Delay lets several lamps celebrate in a staggered wave.
            yield return new WaitForSeconds(delay);
            if (popTarget == null) popTarget = transform;
            StartCoroutine(Juice.Pop(popTarget, popBase, 1.25f, 0.4f));
            if (flash != null) StartCoroutine(FlashRoutine());
            if (sparks != null) sparks.Play();
        }

        private IEnumerator FlashRoutine()
        {
            var t = flash.transform;
            Vector3 s0 = flashBase ??= t.localScale;
            for (float e = 0f; e < 0.5f; e += Time.deltaTime)
            {
                float k = e / 0.5f;
                Juice.SetAlpha(flash, (1f - k) * 0.9f);
                t.localScale = s0 * (0.6f + k * 1.2f);
                yield return null;
            }
            Juice.SetAlpha(flash, 0f);
            t.localScale = s0;
        }
    }
}
