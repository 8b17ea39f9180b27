/*
 * Draws a moving row of dash sprites along the route the controller previews, from the current
 * node (State.pos) to the path's last node. LateUpdate hides every dash unless a non-empty hover
 * path exists while the status is Playing and no walk is under way. It rebuilds a cached polyline
 * with cumulative lengths only when the start node, path length or final node changes. It then
 * places dashes at fixed spacing, shifted by a time-based phase. Dashes come from a growing pool
 * of child renderers that share one static, procedurally drawn sprite, and nothing is shown until
 * Setup supplies the controller and board.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Solnorel.PerspectiveLevels
{
    /// <summary>
    /// Animated dashes from the lamplighter to the highlighted destination.
    /// Reads the controller's hover path and cost; no game rules live here.
    /// </summary>
    public sealed class PathPreview : MonoBehaviour
    {
        [Tooltip("Расстояние между штрихами, юниты.")]
        [Min(0.1f)] public float spacing = 0.95f;
        [Tooltip("Ширина и длина штриха, юниты.")]
        public Vector2 dashSize = new Vector2(0.30f, 0.62f);
        [Tooltip("Скорость бега штрихов, юниты в секунду.")]
        public float speed = 0.45f;
        [Tooltip("Отступ у фонарщика и у точки назначения.")]
        public float startGap = 0.55f, endGap = 0.75f;
        public Color color = new Color(1f, 0.80f, 0.38f, 1f);
        public Color tooExpensive = new Color(0.92f, 0.33f, 0.24f, 1f);
        public int sortingOrder = -600;
        GameController game;
        PerspectiveBoard board;
        Material material;
        readonly List<SpriteRenderer> pool = new List<SpriteRenderer>();
        readonly List<Vector3> line = new List<Vector3>();
        readonly List<float> lengths = new List<float>();
        /// <summary>
        /// These three values are the cache key for the polyline; setting builtFrom to −1 forces
        /// the next visible frame to rebuild.
        /// </summary>
        int builtFrom = -1, builtCount = -1, builtLast = -1;
        /// <summary>
        /// Static, so every instance shares one sprite and texture.
        /// </summary>
        static Sprite dash;
        /// <summary>
        /// The sprite is 24×64 px at 64 px per unit, or 0.375 units wide. Multiplying the width by
        /// this factor makes it 1 unit, so dashSize.x and dashSize.y read directly as world units.
        /// </summary>
        const float DashAspect = 2.6666667f;

        /// <summary>
        /// Invalidates the cache and hides pooled dashes, so none from an earlier setup stay
        /// visible.
        /// </summary>
        public void Setup(GameController controller, PerspectiveBoard field, Material dashMaterial)
        {
            game = controller; board = field; material = dashMaterial;
            builtFrom = -1;
            foreach (var r in pool)
                if (r) r.enabled = false;
        }

        void LateUpdate()
        {
            if (!game || !board || board.nodes == null || game.State == null) { Hide(0); return; }
            var path = game.HoverPath;
            if (path.Count == 0 || game.Walking || game.Status != GameStatus.Playing)
            {
                Hide(0); builtFrom = -1; return;
            }
            int last = path[path.Count - 1];
            if (builtFrom != game.State.pos || builtCount != path.Count || builtLast != last)
                Build(path);
            float total = lengths.Count > 0 ? lengths[lengths.Count - 1] : 0f;
            // Nothing is drawn when 0.05 units or less remain between the two gaps.
            if (total - startGap - endGap <= .05f) { Hide(0); return; }

            // The phase cycles through 0…spacing, so dashes advance at speed units per second and
            // wrap seamlessly. At 0.45 u/s and spacing 0.95, the pattern repeats about every 2.1
            // s.
            float phase = Mathf.Repeat(Time.time * speed, spacing);
            // The route turns tooExpensive when its cost exceeds the current flame.
            Color c = game.HoverCost > game.State.flame ? tooExpensive : color;
            int used = 0;
            for (float d = startGap + phase; d <= total - endGap; d += spacing)
            {
                Sample(d, out var pos, out var tan);
                var r = Get(used++);
                // Each dash is lifted slightly above the path. LookRotation with forward pointing
                // down lays the sprite flat and aims its long axis along the flattened tangent.
                r.transform.SetPositionAndRotation(pos + Vector3.up * .035f,
                    Quaternion.LookRotation(Vector3.down, tan));
                // Shrink and fade dashes near both ends and let them grow back in the middle.
                float fade = Mathf.Clamp01(Mathf.Min(d - startGap, total - endGap - d) / .35f);
                // Example: a dash 0.175 units past startGap has fade 0.5, so it is drawn at 0.775
                // scale and 67.5% alpha.
                r.transform.localScale = new Vector3(dashSize.x * DashAspect, dashSize.y, 1f) * Mathf.Lerp(.55f, 1f, fade);
                var col = c; col.a *= Mathf.Lerp(.35f, 1f, fade);
                r.color = col;
            }
            Hide(used);
        }

        /// <summary>
        /// Starts at the current node and appends each path node; invalid or destroyed ids are
        /// skipped, keeping the previous node as the next street start. Curved or raised streets
        /// are sampled at 16 points from t = 1/16 to 1, so their start point is not duplicated.
        /// lengths[i] holds the cumulative distance to line[i].
        /// </summary>
        void Build(List<int> path)
        {
            builtFrom = game.State.pos;
            builtCount = path.Count;
            builtLast = path[path.Count - 1];
            line.Clear(); lengths.Clear();
            line.Add(board.nodes[game.State.pos].transform.position);
            var from = board.nodes[game.State.pos].transform;
            foreach (int id in path)
            {
                if (id < 0 || id >= board.nodes.Length || !board.nodes[id]) continue;
                var to = board.nodes[id].transform;
                var street = board.FindStreet(from, to);
                if (street && (street.bends.Count > 0 || street.Raise > 0f))
                {
                    const int Segments = 16;
                    for (int i = 1; i <= Segments; i++) line.Add(street.Evaluate((float)i / Segments, from));
                }
                else line.Add(to.position);
                from = to;
            }
            float sum = 0f;
            lengths.Add(0f);
            for (int i = 1; i < line.Count; i++)
            {
                sum += Vector3.Distance(line[i - 1], line[i]);
                lengths.Add(sum);
            }
        }

        /// <summary>
        /// Scans for the first point whose cumulative length reaches the distance. The last segment
        /// accepts any larger distance, and the clamp pins it at the end. The tangent is flattened
        /// to XZ and falls back to forward for a zero-length segment. With fewer than two points,
        /// it returns the first point or this object's position.
        /// </summary>
        void Sample(float distance, out Vector3 point, out Vector3 tangent)
        {
            for (int i = 1; i < line.Count; i++)
            {
                if (lengths[i] < distance && i < line.Count - 1) continue;
                float segment = Mathf.Max(0.0001f, lengths[i] - lengths[i - 1]);
                point = Vector3.Lerp(line[i - 1], line[i],
                    Mathf.Clamp01((distance - lengths[i - 1]) / segment));
                tangent = line[i] - line[i - 1]; tangent.y = 0f;
                if (tangent.sqrMagnitude < .000001f) tangent = Vector3.forward;
                return;
            }
            point = line.Count > 0 ? line[0] : transform.position;
            tangent = Vector3.forward;
        }

        SpriteRenderer Get(int i)
        {
            // The pool only grows. Renderers beyond the current count are created as children, and
            // earlier ones are re-enabled and reused.
            while (pool.Count <= i)
            {
                var go = new GameObject("Path dash");
                go.transform.SetParent(transform, false);
                var r = go.AddComponent<SpriteRenderer>();
                r.sprite = Dash();
                if (material) r.sharedMaterial = material;
                r.sortingOrder = sortingOrder;
                pool.Add(r);
            }
            var result = pool[i]; result.enabled = true; return result;
        }

        void Hide(int from)
        {
            for (int i = from; i < pool.Count; i++)
                if (pool[i]) pool[i].enabled = false;
        }

        // A soft capsule with a slightly wavy outline: bright core, dark rim.
        static Sprite Dash()
        {
            // Built once, then returned from the static cache.
            if (dash) return dash;
            var t = new Texture2D(24, 64, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "Path dash"
            };
            var pixels = new Color32[24 * 64];
            const float Centre = 10.5f;
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 24; x++)
                {
                    // Each pixel gets a signed distance to a vertical capsule: y is clamped to the
                    // core segment 12…52, and the radius 10.5 wobbles by ±0.35 with height. Alpha
                    // = 0.5 − distance gives a soft edge about one pixel wide.
                    float px = x + .5f - 12f, py = y + .5f;
                    float clampedY = Mathf.Clamp(py, Centre + 1.5f, 64f - Centre - 1.5f);
                    float wave = Mathf.Sin(py * .45f) * .35f;
                    float distance = Mathf.Sqrt(px * px + (py - clampedY) * (py - clampedY)) - (Centre + wave);
                    float alpha = Mathf.Clamp01(.5f - distance);
                    // Pixels more than 4.2 px inside the edge stay white, and pixels within 3 px
                    // of the edge or outside it are fully dark, which gives the bright core and
                    // dark rim.
                    float depthShade = Mathf.Clamp01((distance + 4.2f) / 1.2f);
                    byte red = (byte)Mathf.Lerp(255f, 40f, depthShade);
                    byte green = (byte)Mathf.Lerp(255f, 26f, depthShade);
                    byte blue = (byte)Mathf.Lerp(255f, 14f, depthShade);
                    pixels[y * 24 + x] = new Color32(red, green, blue, (byte)(alpha * 255));
                }
            t.SetPixels32(pixels); t.Apply();
            dash = Sprite.Create(t, new Rect(0, 0, 24, 64), new Vector2(.5f, .5f),
                64);
            dash.name = "Path dash";
            return dash;
        }
    }
}
