/*
 * Places a hex level built from child CellView and StreetLink objects. It maps grid coordinates to
 * local positions with a vertical squash, indexes the children into a coordinate map and a link
 * list, answers cell and link lookups from that index, and fits a backing plate and the camera
 * frame around the cells. Every lookup calls Index first. In play mode the index is built once and
 * reused until Reindex clears it, while in the editor it is rebuilt on every call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Solnorel
{
    /// <summary>
    /// Уровень как объект. Внутри — готовые дети (CellView, StreetLink).
    /// Сетка — гексы.
    /// </summary>
    [ExecuteAlways, DisallowMultipleComponent]
    public class LevelView : MonoBehaviour
    {
        public LevelData level;

        [Header("Сетка")]
        [Tooltip("Размер гекса в юнитах.")] public float cellSize = 1f;

        [Tooltip("Сжатие по вертикали (лёгкая перспектива «карта на столе»).")]
        [Range(0.5f, 1f)] public float yScale = 0.82f;

        [Tooltip("Смещение сетки: центр карты в (0,0).")]
        public Vector2 gridOffset;

        [Header("Кадр камеры")]
        [Tooltip("Прямоугольник, который камера старается показать целиком (локальные координаты). Видно рамкой в сцене.")]
        public Rect frame = new Rect(-8f, -4.5f, 16f, 9f);

        [Header("Группы")]
        public Transform cellsRoot;
        public Transform streetsRoot;
        public Transform squaresRoot;
        public Transform decorRoot;

        public SpriteRenderer plate;

        public IReadOnlyList<StreetLink> Links { get { Index(); return links; } }

        /// <summary>Локальная позиция гекса по координатам (перспективное сжатие по вертикали).</summary>
        public Vector3 GridToLocal(Vector2Int c)
        {
            Vector2 p = HexMap.CellToLocal(c, cellSize);
            // Only y is squashed by yScale before the offset is added, so with yScale 0.82 a hex
            // at local y 1 lands at 0.82 + gridOffset.y.
            return new Vector3(p.x + gridOffset.x, p.y * yScale + gridOffset.y, 0f);
        }

        /// <summary>Кадр камеры в мировых координатах (по локальному frame).</summary>
        public Bounds WorldFrame
        {
            get
            {
                // All four corners go through TransformPoint and are encapsulated, so rotation or
                // negative scale still gives valid min and max.
                Vector3 a = transform.TransformPoint(new Vector3(frame.xMin, frame.yMin, 0f));
                Vector3 b = transform.TransformPoint(new Vector3(frame.xMax, frame.yMax, 0f));
                var bounds = new Bounds((a + b) * 0.5f, Vector3.zero);
                bounds.Encapsulate(a);
                bounds.Encapsulate(b);
                bounds.Encapsulate(transform.TransformPoint(new Vector3(frame.xMin, frame.yMax, 0f)));
                bounds.Encapsulate(transform.TransformPoint(new Vector3(frame.xMax, frame.yMin, 0f)));
                return bounds;
            }
        }

        private readonly Dictionary<Vector2Int, CellView> map = new Dictionary<Vector2Int, CellView>();
        private readonly List<StreetLink> links = new List<StreetLink>();
        private bool indexed;

        public void Reindex() => indexed = false;

        private void Index()
        {
            if (indexed && Application.isPlaying) return;
            map.Clear();
            links.Clear();
            foreach (var c in GetComponentsInChildren<CellView>(true))
                if (!map.ContainsKey(c.coord)) map[c.coord] = c;
            links.AddRange(GetComponentsInChildren<StreetLink>(true));
            indexed = true;
        }

        public CellView GetCell(Vector2Int coord)
        {
            Index();
            // An unknown coordinate gives null rather than throwing.
            return map.TryGetValue(coord, out var c) ? c : null;
        }

        public IEnumerable<CellView> Cells { get { Index(); return map.Values; } }

        public StreetLink FindLink(CellView a, CellView b)
        {
            Index();
            // Links are scanned in order, and the first non-null one whose Connects accepts the
            // pair is returned.
            foreach (var l in links)
                if (l != null && l.Connects(a, b)) return l;
            return null;
        }

        /// <summary>Мировая точка центра гекса.</summary>
        public Vector3 CellWorld(Vector2Int coord)
        {
            var c = GetCell(coord);
            // When no cell exists at coord, this falls back to the computed grid position in world
            // space, so callers still get a point.
            return c != null ? c.Center : transform.TransformPoint(GridToLocal(coord));
        }

        /// <summary>Точка, куда встаёт персонаж на гексе.</summary>
        public Vector3 StandWorld(Vector2Int coord)
        {
            var c = GetCell(coord);
            return c != null ? c.StandPosition : transform.TransformPoint(GridToLocal(coord));
        }

        /// <summary>
        /// Подложка садится под карту с отступом margin со всех сторон
        /// (размер меняется, если спрайт рисуется не в режиме Simple); кадр камеры —
        /// те же границы с небольшим запасом.
        /// </summary>
        public void FitPlateAndFrame(float margin)
        {
            Index();
            bool any = false;
            Bounds bb = default;
            foreach (var c in map.Values)
            {
                // Centers are converted to this object's local space so the bounds share the
                // coordinate space of frame and the plate's local position.
                Vector3 p = transform.InverseTransformPoint(c.Center);
                if (!any) { bb = new Bounds(p, Vector3.zero); any = true; }
                else bb.Encapsulate(p);
            }
            // With no cells nothing is changed, and the plate and frame keep their previous
            // values.
            if (!any) return;
            // Expand adds its argument to the full size, so margin * 2 gives margin on each side;
            // cells spanning 10 x 6 with margin 1 become 12 x 8.
            bb.Expand(new Vector3(margin * 2f, margin * 2f, 0f));
            if (plate != null)
            {
                plate.transform.localPosition = new Vector3(bb.center.x, bb.center.y,
                                                            plate.transform.localPosition.z);
                // Scale is reset so that a Tiled or Sliced plate's size is measured in local
                // units, while a Simple plate is only moved.
                plate.transform.localScale = Vector3.one;
                if (plate.drawMode != SpriteDrawMode.Simple)
                    plate.size = new Vector2(bb.size.x, bb.size.y);
            }
            // The frame is 0.2 larger on every side than the padded bounds, so 12 x 8 becomes 12.4
            // x 8.4.
            frame = new Rect(bb.min.x - 0.2f, bb.min.y - 0.2f, bb.size.x + 0.4f, bb.size.y + 0.4f);
        }
    }
}
