/*
 * Draws a street or bridge between two cells as an open Sprite Shape spline and keeps its ends on
 * the cells' centres. Setup rebuilds the spline from scratch: two linear points, or three with a
 * bent middle point. Follow runs from OnEnable and each Update; it rotates and scales every point
 * and tangent by how the end chord moved, so the bend is kept. Both reset lutHash, so the next
 * Length, Evaluate or DistanceTo call resamples the spline into a world-space length table.
 * SetBlocked fades the renderer's alpha toward a fraction of the colour it read on first use.
 */
using UnityEngine;
using UnityEngine.U2D;

namespace Solnorel
{
    /// <summary>
    /// Улица или мост между двумя клетками — Sprite Shape с двумя точками. Концы следуют
    /// за клетками (каждое перераспределение гексов), в рантайме и в редакторе; форма
    /// сохраняет изгиб, который был задан при построении.
    /// Клетка не знает об улицах: их создаёт LevelView по произвольной топологии.
    /// </summary>
    [RequireComponent(typeof(SpriteShapeController))]
    [ExecuteAlways]
    public class StreetLink : MonoBehaviour
    {
        /// <summary>
        /// a is the spline's first point and b its last, which is why Evaluate mirrors t when
        /// walking from b.
        /// </summary>
        public CellView a, b;
        [Tooltip("Концы улицы следуют за клетками (и в редакторе тоже).")]
        public bool followCells = true;
        [Tooltip("Улица ведёт на разводной мост (настил вместо мостовой).")]
        public bool bridgeLink;

        /// <summary>
        /// Multiplies the base alpha in SetBlocked: 1 leaves the street unchanged and 0 hides it.
        /// </summary>
        [Tooltip("Прозрачность улицы, когда она перекрыта (поднятый мост).")]
        [Range(0f, 1f)] public float blockedAlpha = 0.18f;

        /// <summary>
        /// Controller-local end positions from the last Setup or Follow, serialized with the
        /// object; Follow measures cell movement against them.
        /// </summary>
        [SerializeField, HideInInspector] private Vector3 lastA;
        [SerializeField, HideInInspector] private Vector3 lastB;
        /// <summary>
        /// While false, Follow takes the reference from the spline's own end points, so the next
        /// move is measured from the shape as saved.
        /// </summary>
        [SerializeField, HideInInspector] private bool anchored;

        private SpriteShapeController ctrl;
        public SpriteShapeController Controller => ctrl != null ? ctrl
            : ctrl = GetComponent<SpriteShapeController>();
        private SpriteShapeRenderer rend;
        public SpriteShapeRenderer Renderer => rend != null ? rend
            : rend = GetComponent<SpriteShapeRenderer>();

        /// <summary>
        /// Order-independent: a street built from x to y also matches (y, x).
        /// </summary>
        public bool Connects(CellView x, CellView y) =>
            (a == x && b == y) || (a == y && b == x);

        private void OnEnable() => Follow(false);
        private void Update()
        {
            if (followCells) Follow(false);
        }

        // ---------------------------------------------------------------- построение

        /// <summary>
        /// Строит улицу между клетками: две точки (прямая) или три с изгибом. Точки
        /// хранятся в локальных координатах контроллера — система, которую держит LevelView.
        /// bend — высота изогнутой точки в долях длины: + выгиб влево, − вправо, 0 — прямая.
        /// </summary>
        public void Setup(CellView from, CellView to, float bend, float width)
        {
            a = from; b = to;
            var sp = Controller.spline;
            // Clearing makes Setup a full rebuild that discards any previous bend, tangents and
            // widths.
            sp.Clear();
            sp.isOpenEnded = true;

            Vector3 pa = Local(a.Center), pb = Local(b.Center);
            sp.InsertPointAt(0, pa);
            sp.InsertPointAt(1, pb);
            // With linear end tangents the street leaves each cell straight; Follow and BuildLut
            // skip the tangents of linear points.
            sp.SetTangentMode(0, ShapeTangentMode.Linear);
            sp.SetTangentMode(1, ShapeTangentMode.Linear);

            var d = pb - pa;
            float len = d.magnitude;
            // Bend is skipped when its magnitude is at most 0.005 or when the cells are no more
            // than 0.05 units apart.
            if (Mathf.Abs(bend) > 0.005f && len > 0.05f)
            {
                var n = d / len;
                // left is the unit chord direction turned 90° counter-clockwise. For a chord along
                // +x with len 2 and bend 0.18, mid lands 0.36 units above the chord centre.
                var left = new Vector3(-n.y, n.x, 0f);
                var mid = (pa + pb) * 0.5f + left * (bend * len);
                // Inserting at index 1 shifts b to index 2, so b stays the last point.
                sp.InsertPointAt(1, mid);
                sp.SetTangentMode(1, ShapeTangentMode.Continuous);
                // Symmetric tangent arms of 0.26 × chord length let the curve pass smoothly
                // through mid; for len 2 each arm is 0.52.
                var tan = n * (len * 0.26f);
                sp.SetLeftTangent(1, -tan);
                sp.SetRightTangent(1, tan);
            }

            // ширина улицы — постоянная высота точек сплайна (горизонтальный размер профиля)
            for (int i = 0; i < sp.GetPointCount(); i++)
                sp.SetHeight(i, width);

            // Zeroing lutHash forces a resample, because SplineHash never returns 0.
            lastA = pa;
            lastB = pb;
            anchored = true;
            lutHash = 0;
        }

        /// <summary>Точка в локальных координатах контроллера — той же системе, что держит LevelView.</summary>
        private Vector3 Local(Vector3 world)
        {
            var l = transform.InverseTransformPoint(world);
            // контроллер работает в XY-плоскости
            return new Vector3(l.x, l.y, 0f);
        }

        /// <summary>Перенос концов за переехавшими клетками (редактор/рантайм) с сохранением изгиба.</summary>
        public void Follow(bool force)
        {
            if (a == null || b == null) return;
            var sp = Controller.spline;
            int n = sp.GetPointCount();
            if (n < 2) return;

            Vector3 pa = Local(a.Center), pb = Local(b.Center);
            // The first run after load, or on a shape not built by Setup, takes the spline's own
            // ends as the reference.
            if (!anchored)
            {
                lastA = sp.GetPosition(0);
                lastB = sp.GetPosition(n - 1);
                anchored = true;
            }
            // Unforced calls stop when neither cell centre moved more than 0.001 units since the
            // last follow.
            if (!force && (pa - lastA).sqrMagnitude < 1e-6f && (pb - lastB).sqrMagnitude < 1e-6f)
                return;
            if ((sp.GetPosition(0) - pa).sqrMagnitude < 1e-6f &&
                (sp.GetPosition(n - 1) - pb).sqrMagnitude < 1e-6f &&
                (pa - lastA).sqrMagnitude < 1e-6f && (pb - lastB).sqrMagnitude < 1e-6f)
                return;

            // The move is applied as a rotation plus uniform scale of the chord. Ends moving from
            // (0,0)-(2,0) to (0,0)-(0,4) give scale 2 and rot 90°, so a bend point at (1,0.36)
            // goes to (-0.72,2).
            Vector2 oldDir = lastB - lastA, newDir = pb - pa;
            float oldLen = oldDir.magnitude;
            // If the old chord is shorter than 1e-4, the points are only translated.
            float scale = oldLen > 1e-4f ? newDir.magnitude / oldLen : 1f;
            float rot = oldLen > 1e-4f ? Vector2.SignedAngle(oldDir, newDir) : 0f;
            var q = Quaternion.Euler(0f, 0f, rot);

            // All new values are computed before any are written, because the first loop reads the
            // old positions from the spline.
            var pos = new Vector3[n];
            var leftTan = new Vector3[n];
            var rightTan = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                pos[i] = pa + q * ((sp.GetPosition(i) - lastA) * scale);
                leftTan[i] = q * (sp.GetLeftTangent(i) * scale);
                rightTan[i] = q * (sp.GetRightTangent(i) * scale);
            }
            // The ends are placed exactly on the cell centres rather than on the transformed
            // values.
            pos[0] = pa;
            pos[n - 1] = pb;
            for (int i = 0; i < n; i++)
            {
                try { sp.SetPosition(i, pos[i]); }
                catch (System.ArgumentException) { /* совпавшие точки: откат редактора */ }
                if (sp.GetTangentMode(i) != ShapeTangentMode.Linear)
                {
                    sp.SetLeftTangent(i, leftTan[i]);
                    sp.SetRightTangent(i, rightTan[i]);
                }
            }
            lastA = pa;
            lastB = pb;
            lutHash = 0;
        }

        /// <summary>Прямая улица (0 — без изгиба), с сохранением текущей ширины.</summary>
        public void Straighten()
        {
            if (a == null || b == null) return;
            // The width is taken from the first point's height, or 1 for an empty spline, and
            // reused by the rebuild.
            float width = Controller.spline.GetPointCount() > 0 ? Controller.spline.GetHeight(0) : 1f;
            Setup(a, b, 0f, width);
        }

        // ---------------------------------------------------------------- анимация и форма

        /// <summary>
        /// Хеш формы сплайна и позиции. Таблица длин считается по хешу, а не каждый кадр:
        /// анимация блокировок движется по посчитанному — статика дешевле.
        /// </summary>
        private int SplineHash()
        {
            var sp = Controller.spline;
            // Mixes point count, the world matrix and each point's position, tangents and mode.
            // Moving, scaling or reshaping the street therefore changes the hash, and 0 is
            // remapped to 1.
            int h = sp.GetPointCount() * 397 ^ transform.localToWorldMatrix.GetHashCode();
            for (int i = 0; i < sp.GetPointCount(); i++)
                h = h * 31 + sp.GetPosition(i).GetHashCode()
                    + sp.GetLeftTangent(i).GetHashCode() * 7
                    + sp.GetRightTangent(i).GetHashCode() * 13
                    + (int)sp.GetTangentMode(i);
            return h == 0 ? 1 : h;
        }

        // таблица длин для равномерной по длине анимации движка (сегменты неравной длины)
        private const int SamplesPerSegment = 20;
        private float[] lutLen;
        private Vector3[] lutPos;
        private int lutHash;

        private void BuildLut()
        {
            int hash = SplineHash();
            // Rebuilds only when the hash changed or no table exists yet.
            if (hash == lutHash && lutPos != null) return;
            lutHash = hash;

            var sp = Controller.spline;
            int n = sp.GetPointCount();
            int segs = Mathf.Max(1, n - 1);
            // Adjacent segments share their joint sample, so the first segment adds 21 samples and
            // each later one 20. A bent three-point street gets 2·20+1 = 41.
            int total = segs * SamplesPerSegment + 1;
            lutPos = new Vector3[total];
            lutLen = new float[total];
            int k = 0;
            for (int s = 0; s < segs; s++)
            {
                // кубический Безье сегмента: узлы и направляющие заданы в сплайне
                var p0 = sp.GetPosition(s);
                var p3 = sp.GetPosition(Mathf.Min(s + 1, n - 1));
                // A linear mode gives a zero arm, so that side's control point coincides with the
                // node.
                var r0 = sp.GetTangentMode(s) == ShapeTangentMode.Linear ? Vector3.zero : sp.GetRightTangent(s);
                var l3 = sp.GetTangentMode(Mathf.Min(s + 1, n - 1)) == ShapeTangentMode.Linear
                    ? Vector3.zero : sp.GetLeftTangent(Mathf.Min(s + 1, n - 1));
                var c1 = p0 + r0;
                var c2 = p3 + l3;
                for (int i = s == 0 ? 0 : 1; i <= SamplesPerSegment; i++)
                {
                    float u = i / (float)SamplesPerSegment, v = 1f - u;
                    var w = v * v * v * p0 + 3 * v * v * u * c1 + 3 * v * u * u * c2 + u * u * u * p3;
                    // Samples are stored in world space, so Length, Evaluate and DistanceTo all
                    // work in world units.
                    lutPos[k] = transform.TransformPoint(w);
                    lutLen[k] = k == 0 ? 0f : lutLen[k - 1] + Vector3.Distance(lutPos[k - 1], lutPos[k]);
                    k++;
                }
            }
            if (k < total) { System.Array.Resize(ref lutPos, k); System.Array.Resize(ref lutLen, k); }
        }

        public float Length { get { BuildLut(); return lutLen.Length == 0 ? 0f : lutLen[lutLen.Length - 1]; } }

        /// <summary>Точка сплайна; t отсчитывается от from. Бинарный поиск по кумулятивной длине.</summary>
        public Vector3 Evaluate(float t, CellView from)
        {
            BuildLut();
            if (lutPos.Length == 0) return transform.position;
            // Passing b mirrors t: t 0.25 from b is the point three quarters of the way from a.
            if (from == b) t = 1f - t;
            float target = Mathf.Clamp01(t) * lutLen[lutLen.Length - 1];
            int lo = 0, hi = lutLen.Length - 1;
            // Binary search finds the samples lo and hi whose cumulative lengths bracket the
            // target. With total 4 and t 0.5 the target is 2; between lengths 1.9 and 2.1, f is
            // 0.5.
            while (hi - lo > 1)
            {
                int mid = (lo + hi) >> 1;
                if (lutLen[mid] < target) lo = mid; else hi = mid;
            }
            float seg = lutLen[hi] - lutLen[lo];
            float f = seg > 1e-6f ? (target - lutLen[lo]) / seg : 0f;
            return Vector3.Lerp(lutPos[lo], lutPos[hi], f);
        }

        /// <summary>Расстояние до улицы — плотная дискретизация полилинией.</summary>
        public float DistanceTo(Vector3 world)
        {
            BuildLut();
            // With fewer than two samples no segment is checked and float.MaxValue is returned.
            float best = float.MaxValue;
            for (int i = 1; i < lutPos.Length; i++)
            {
                var p0 = lutPos[i - 1]; var seg = lutPos[i] - p0;
                float f = seg.sqrMagnitude > 1e-8f
                    ? Mathf.Clamp01(Vector3.Dot(world - p0, seg) / seg.sqrMagnitude) : 0f;
                // Distance is measured with Vector2, so z is ignored.
                float d = Vector2.Distance(world, p0 + seg * f);
                if (d < best) best = d;
            }
            return best;
        }

        // ---------------------------------------------------------------- оформление

        private Color baseColor = Color.white;
        private bool baseColorRead;

        public void SetBlocked(bool blocked, bool animate)
        {
            var r = Renderer;
            if (r == null) return;
            // The colour is captured only once, so later calls scale the original alpha rather
            // than compounding blockedAlpha.
            if (!baseColorRead) { baseColor = r.color; baseColorRead = true; }
            var target = baseColor;
            if (blocked) target.a *= blockedAlpha;
            if (fade != null) StopCoroutine(fade);
            // Fades run only in play mode on an active component; otherwise, including in the
            // editor, the colour is set at once.
            if (animate && Application.isPlaying && isActiveAndEnabled)
                fade = StartCoroutine(FadeTo(target, 0.6f));
            else
                r.color = target;
        }

        private Coroutine fade;
        private System.Collections.IEnumerator FadeTo(Color target, float time)
        {
            var r = Renderer;
            var from = r.color;
            // Starts from the current colour, which may be mid-fade, and finishes by assigning the
            // exact target.
            for (float t = 0f; t < time; t += Time.deltaTime)
            {
                r.color = Color.Lerp(from, target, t / time);
                yield return null;
            }
            r.color = target;
            fade = null;
        }
    }
}
