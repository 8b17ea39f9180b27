/*
 * Feeds a procedural water shader with the centres of water cells, and optionally bridge cells,
 * taken from the level view. It also stretches its sprite plane over the level frame. Refresh runs
 * on enable and every LateUpdate, in the editor too. It collects up to 64 centres with a
 * style-dependent radius, and for the river style up to 96 segments between neighbouring cells
 * plus an averaged flow direction. The data reaches the shader through a MaterialPropertyBlock,
 * and the renderer is off when no water cells exist.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Solnorel
{
    public enum WaterStyle { Lake, River }

    /// <summary>
    /// Вода ночи: плоскость с процедурным шейдером; ему передаются точки клеток W (и мостов B).
    /// Озеро — радиусные пятна, склеенные мягким min; река — ещё и отрезки между соседними
    /// точками с течением вдоль главной оси.
    /// </summary>
    [RequireComponent(typeof(SpriteRenderer))]
    [ExecuteAlways]
    public class WaterSurface : MonoBehaviour
    {
        /// <summary>
        /// Searched in the parents on each Refresh while empty.
        /// </summary>
        public LevelView view;
        [Tooltip("Озеро — капли сливаются в пятна; река — точки соединяются руслом.")]
        public WaterStyle style = WaterStyle.Lake;
        [Tooltip("Радиус пятна воды вокруг точки (в размерах клетки).")]
        public float lakeRadius = 0.95f;
        [Tooltip("Радиус точки в режиме реки.")]
        public float riverRadius = 0.6f;
        [Tooltip("Полуширина русла реки.")]
        public float riverWidth = 0.5f;
        [Tooltip("Плавность слияния капель.")]
        public float smooth = 0.3f;
        [Tooltip("Также считать водой клетки моста 'B'.")]
        public bool includeBridges = true;
        [Tooltip("Запас площади вокруг кадра, юниты.")]
        public float margin = 1.5f;

        private static readonly int PointsId = Shader.PropertyToID("_WaterPoints");
        private static readonly int SegsId = Shader.PropertyToID("_WaterSegs");
        private static readonly int CountId = Shader.PropertyToID("_WaterCount");
        private static readonly int SegCountId = Shader.PropertyToID("_SegCount");
        private static readonly int SegWidthId = Shader.PropertyToID("_SegWidth");
        private static readonly int SmoothId = Shader.PropertyToID("_Smooth");
        private static readonly int YScaleId = Shader.PropertyToID("_YScale");
        private static readonly int FlowId = Shader.PropertyToID("_FlowDir");

        /// <summary>
        /// Fixed-size arrays: unused slots are zeroed, and the counts sent alongside say how many
        /// are valid.
        /// </summary>
        private readonly Vector4[] points = new Vector4[64];   // xy, радиус, зарезервировано
        private readonly Vector4[] segs = new Vector4[96];     // ab — концы отрезка вдоль русла
        private MaterialPropertyBlock mpb;
        private SpriteRenderer sr;
        private readonly List<CellView> cells = new List<CellView>();

        private void OnEnable() => Refresh();
        private void LateUpdate() => Refresh();

        public void Refresh()
        {
            if (view == null) view = GetComponentInParent<LevelView>();
            if (sr == null) sr = GetComponent<SpriteRenderer>();
            if (view == null || sr == null) return;

            // World size of one cell, which turns cell-unit radii into world units; cellSize 1
            // under parent scale 0.5 turns lake radius 0.95 into 0.475.
            float size = view.cellSize * Mathf.Abs(view.transform.lossyScale.x);
            cells.Clear();
            if (view.cellsRoot != null)
                foreach (var cell in view.cellsRoot.GetComponentsInChildren<CellView>())
                    if (cell.symbol == 'W' || (includeBridges && cell.symbol == 'B'))
                        cells.Add(cell);

            // Cells past the 64th are ignored.
            int n = Mathf.Min(cells.Count, points.Length);
            float radius = (style == WaterStyle.Lake ? lakeRadius : riverRadius) * size;
            for (int i = 0; i < points.Length; i++)
                points[i] = i < n
                    ? new Vector4(cells[i].Center.x, cells[i].Center.y, radius, 0)
                    : Vector4.zero;

            // Сегменты русла (только для реки): все пары точек, соседние по сетке.
            int ns = 0;
            Vector2 flow = Vector2.zero;
            if (style == WaterStyle.River)
            {
                // Cells are neighbours when their distance is within 1.15 × √3 × size, with the
                // vertical part first divided by yScale.
                float near = HexMap.Sqrt3 * size * 1.15f;
                for (int i = 0; i < n && ns < segs.Length; i++)
                {
                    var pa = (Vector2)cells[i].Center;
                    for (int j = i + 1; j < n && ns < segs.Length; j++)
                    {
                        var pb = (Vector2)cells[j].Center;
                        var delta = pb - pa;
                        // yScale is floored at 0.3 before dividing.
                        delta.y /= Mathf.Max(0.3f, view.yScale);
                        if (delta.magnitude > near) continue;
                        segs[ns++] = new Vector4(pa.x, pa.y, pb.x, pb.y);
                        // Each segment is turned to point rightward before summing, so opposite
                        // directions along one river add up instead of cancelling.
                        flow += (pb - pa).x >= 0f ? pb - pa : pa - pb;
                    }
                }
            }
            for (int i = ns; i < segs.Length; i++) segs[i] = Vector4.zero;
            // If there are no segments or they cancel out, a fixed right-and-slightly-up direction
            // is used.
            if (flow.sqrMagnitude < 1e-4f) flow = new Vector2(1f, 0.15f);
            flow.Normalize();

            mpb ??= new MaterialPropertyBlock();
            // Reading the block first keeps properties already set on the renderer.
            sr.GetPropertyBlock(mpb);
            mpb.SetVectorArray(PointsId, points);
            mpb.SetVectorArray(SegsId, segs);
            mpb.SetFloat(CountId, n);
            mpb.SetFloat(SegCountId, ns);
            mpb.SetFloat(SegWidthId, riverWidth * size);
            mpb.SetFloat(SmoothId, smooth * size);
            mpb.SetFloat(YScaleId, view.yScale);
            mpb.SetVector(FlowId, new Vector4(flow.x, flow.y, 0, 0));
            sr.SetPropertyBlock(mpb);

            // плоскость растягивается в кадр: шейдер работает в мировых единицах
            if (sr.sprite != null)
            {
                var frame = view.WorldFrame;
                frame.Expand(margin * 2f);
                var sp = sr.sprite.bounds.size;
                var ps = transform.parent != null ? transform.parent.lossyScale : Vector3.one;
                var center = new Vector3(frame.center.x, frame.center.y, transform.position.z);
                // Scale divides the expanded frame size by the sprite size times the parent scale,
                // so the plane covers the frame in world units.
                var scale = new Vector3(frame.size.x / Mathf.Max(1e-4f, sp.x * Mathf.Abs(ps.x)),
                    frame.size.y / Mathf.Max(1e-4f, sp.y * Mathf.Abs(ps.y)), 1f);
                // Position and scale are written only when they differ beyond a small tolerance,
                // so an unchanged frame leaves the transform alone.
                if ((transform.position - center).sqrMagnitude > 1e-4f) transform.position = center;
                if ((transform.localScale - scale).sqrMagnitude > 1e-3f) transform.localScale = scale;
            }

            // The enabled flag is written only when it changes.
            if (sr.enabled != n > 0) sr.enabled = n > 0;
        }
    }
}
