/*
 * Spawns short-lived sprite objects that cross the camera view on a repeating random timer. Start
 * falls back to Camera.main and launches Loop, which first waits 2 to 5 seconds. After that it
 * starts a Fly coroutine every interval.x to interval.y seconds, but only while frames and a
 * camera are set. Each Fly makes a child SpriteRenderer and carries it from just outside one side
 * of the orthographic view to the other with a sine bob, cycling the frames, then destroys it.
 * Flights run in separate coroutines, so they can overlap.
 */
using System.Collections;
using UnityEngine;

namespace Solnorel
{
    /// <summary>
    /// Случайный пролёт летучей мыши через кадр на фоне сцены.
    /// </summary>
    public class AmbientFlyers : MonoBehaviour
    {
        [Tooltip("Кадры взмаха крыльев.")]
        public Sprite[] frames;

        public Camera targetCamera;

        public int sortingOrder = 60;

        /// <summary>
        /// Minimum and maximum seconds between launches (x, y).
        /// </summary>
        public Vector2 interval = new Vector2(6f, 14f);
        /// <summary>
        /// Minimum and maximum world units per second; the flight time is the path length divided
        /// by the chosen value.
        /// </summary>
        public Vector2 speed = new Vector2(2.5f, 4f);
        public float size = 0.6f;
        public float flapFps = 9f;

        public Color tint = new Color(0.12f, 0.09f, 0.16f, 1f);

        public Material material;

        void Start()
        {
            if (targetCamera == null) targetCamera = Camera.main;
            StartCoroutine(Loop());
        }

        IEnumerator Loop()
        {
            yield return new WaitForSeconds(Random.Range(2f, 5f));
            while (true)
            {
                if (frames != null && frames.Length > 0 && targetCamera != null)
                    StartCoroutine(Fly());
                yield return new WaitForSeconds(Random.Range(interval.x, interval.y));
            }
        }

        IEnumerator Fly()
        {
            var go = new GameObject("Flyer");
            go.transform.SetParent(transform, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sortingOrder = sortingOrder;
            sr.color = tint;
            if (material != null) sr.sharedMaterial = material;

            // orthographicSize is half the view height, so this assumes an orthographic camera;
            // for example, size 5 with aspect 1.6 gives halfW 8.
            float halfH = targetCamera.orthographicSize;
            float halfW = halfH * targetCamera.aspect;
            Vector3 cam = targetCamera.transform.position;
            bool leftToRight = Random.value < 0.5f;
            float y = cam.y + Random.Range(-halfH * 0.6f, halfH * 0.7f);

            // The flight starts and ends one unit beyond the visible edge. With cam.x 0 and halfW
            // 8, a left-to-right flight goes from x -9 to x 9, so the flyer appears and vanishes
            // off-screen.
            Vector3 from = new Vector3(cam.x + (leftToRight ? -halfW - 1f : halfW + 1f), y, 0f);
            Vector3 to = new Vector3(cam.x + (leftToRight ? halfW + 1f : -halfW - 1f),
                y + Random.Range(-halfH * 0.3f, halfH * 0.3f), 0f);
            float spd = Random.Range(speed.x, speed.y);
            float dur = Vector3.Distance(from, to) / spd;
            float s = size * Random.Range(0.8f, 1.2f);
            // A negative x scale mirrors the sprite for right-to-left flights.
            go.transform.localScale = new Vector3(leftToRight ? s : -s, s, 1f);

            // A random phase shifts both the bob and the frame index, so overlapping flyers are
            // out of step.
            float phase = Random.value * 6f;
            for (float t = 0f; t < dur; t += Time.deltaTime)
            {
                float k = t / dur;
                go.transform.position = Vector3.Lerp(from, to, k)
                    + Vector3.up * (Mathf.Sin(t * 3f + phase) * 0.25f);
                // The cast truncates. With t+phase = 1.5 and flapFps 9 the value is 13.5, so index
                // 13; with 4 frames that gives frame 1.
                sr.sprite = frames[(int)((t + phase) * flapFps) % frames.Length];
                yield return null;
            }
            // The loop ends once t reaches dur, possibly just short of `to`, which is still
            // outside the view.
            Destroy(go);
        }
    }
}
