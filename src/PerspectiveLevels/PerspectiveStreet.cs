/*
 * Builds a road mesh along a curve that runs from one transform to another. The curve can bend
 * through offset points, and it can be lifted into an embankment with sloping stone sides.
 * BuildCurve turns the ends and bends into sampled world points with cumulative lengths, and
 * caches them under a hash of its inputs. Length, Polyline and Evaluate read that cache, and
 * Refresh turns it into vertices, UVs, colours and triangles. LateUpdate rebuilds the mesh only
 * when a wider hash changes, and OnDisable destroys the mesh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Solnorel.PerspectiveLevels
{
    // УЛИЦА ОТ ТОЧКИ ДО ТОЧКИ.
    //
    // Улица строится между двумя точками (from → to). Между ними можно
    // поставить точки изгиба. Над водой улица может подниматься насыпью
    // с каменными боками.
    [ExecuteAlways]
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public sealed class PerspectiveStreet : MonoBehaviour
    {
        public Transform from;
        public Transform to;
        /// <summary>
        /// Full road width; Refresh puts half of it on each side of the curve.
        /// </summary>
        [Min(0.05f)] public float width = 0.46f;
        /// <summary>
        /// World distance per texture repeat along the road; Refresh uses at least 0.1.
        /// </summary>
        [Min(0.1f)] public float tileLength = 1.8f;
        /// <summary>
        /// V coordinates for the left (x) and right (y) road edges.
        /// </summary>
        public Vector2 textureV = new Vector2(0f, 1f);
        /// <summary>
        /// Stored relative to the from→to frame, so bends follow the ends when they move;
        /// SetBendWorld keeps x within 0.03..0.97.
        /// </summary>
        [Tooltip("Точки изгиба между концами. X — доля пути от начала к концу (0..1), " +
                 "Y — смещение вбок в долях длины улицы. Пусто — прямая улица.")]
        public List<Vector2> bends = new List<Vector2>();

        [Header("Насыпь")]
        [Tooltip("Высота насыпи посередине (для улиц через воду). 0 — улица лежит на земле.")]
        [Min(0f)] public float raise;
        [Tooltip("Доля длины улицы на подъём у каждого конца.")]
        [Range(0.05f, 0.5f)] public float rampShare = 0.3f;
        [Tooltip("Насколько основание насыпи шире дороги.")]
        [Min(1f)] public float slope = 1.35f;
        [Tooltip("Цвет каменных боков насыпи.")]
        public Color wallColor = new Color(0.42f, 0.38f, 0.34f, 1f);

        // Под мостом насыпь не поднимается.
        [System.NonSerialized] public bool coveredByBridge;

        /// <summary>
        /// Every curve and mesh step reads this rather than raise, so a bridge flattens both.
        /// </summary>
        public float Raise => coveredByBridge ? 0f : raise;

        /// <summary>
        /// Catmull-Rom samples per span between control points.
        /// </summary>
        const int StepsPerSegment = 10;

        /// <summary>
        /// World-space sample points, plus a running distance for each one; both lists have the
        /// same count and lengths[0] is 0.
        /// </summary>
        readonly List<Vector3> samples = new List<Vector3>();
        readonly List<float> lengths = new List<float>();

        Mesh mesh;
        int meshHash;
        /// <summary>
        /// curveHash covers only curve inputs; meshHash adds width, texture, colour and the
        /// transform.
        /// </summary>
        int curveHash;

        void OnEnable() => Refresh(true);
        void LateUpdate() => Refresh(false);

        // Геометрия в мировых координатах: родитель может стоять где угодно
        // и смотреть в любую сторону.
        void Frame(out Vector3 a, out Vector3 along, out Vector3 side, out float length)
        {
            // Along keeps the height difference, so bends blend height between the ends. Length
            // and side use only the horizontal part, and length is floored to avoid dividing by
            // zero when the ends stack vertically.
            a = from.position;
            var b = to.position;
            var flat = b - a;
            flat.y = 0f;
            length = Mathf.Max(0.0001f, flat.magnitude);
            along = b - a;
            side = Vector3.Cross(Vector3.up, flat / length);
        }

        /// <summary>
        /// Example: from (0,0,0), to (10,2,0), bend (0.5, 0.1) gives (5,1,0) plus side (0,0,-1)
        /// times 1, which is (5,1,-1).
        /// </summary>
        public Vector3 BendWorld(int index)
        {
            Frame(out var a, out var along, out var side, out var length);
            var b = bends[index];
            return a + along * b.x + side * (length * b.y);
        }

        /// <summary>
        /// Inverse of BendWorld in the horizontal plane; the height of world is ignored. Tracing
        /// the earlier example back, d=(5,_,-1) gives x=50/100=0.5 and y=1/10=0.1.
        /// </summary>
        public void SetBendWorld(int index, Vector3 world)
        {
            Frame(out var a, out var along, out var side, out var length);
            var flat = along; flat.y = 0f;
            var d = world - a;
            d.y = 0f;
            var b = bends[index];
            // The projection on the flat vector is divided by length squared to give a fraction of
            // the way.
            b.x = Mathf.Clamp(Vector3.Dot(d, flat) / (length * length), 0.03f, 0.97f);
            b.y = Vector3.Dot(d, side) / length;
            bends[index] = b;
        }

        // Новый изгиб — в самое широкое место, не наложенный на старый.
        public int AddBend()
        {
            // Sorts bends in place, so indices held by callers may point at other bends
            // afterwards.
            bends.Sort((p, q) => p.x.CompareTo(q.x));
            var best = 0f;
            var bestStart = 0f;
            var prev = 0f;
            // Scans the gaps between neighbouring x values, counting 0 and 1 as ends. Example: a
            // single bend at 0.3 leaves gaps of 0.3 and 0.7, so the new bend goes at
            // 0.3+0.35=0.65.
            for (var i = 0; i <= bends.Count; i++)
            {
                var next = i < bends.Count ? bends[i].x : 1f;
                if (next - prev > best)
                {
                    best = next - prev;
                    bestStart = prev;
                }
                prev = next;
            }
            // The first bend is pushed 0.18 sideways so the street visibly curves; later ones
            // start on the straight line between the ends.
            var added = new Vector2(bestStart + best * 0.5f, bends.Count == 0 ? 0.18f : 0f);
            bends.Add(added);
            bends.Sort((p, q) => p.x.CompareTo(q.x));
            // Returns the new bend's index after re-sorting.
            return bends.IndexOf(added);
        }

        public void Straighten()
        {
            bends.Clear();
            Refresh(true);
        }

        int Hash()
        {
            var h = from.position.GetHashCode() * 397 ^ to.position.GetHashCode();
            unchecked
            {
                h = h * 31 + bends.Count;
                h = h * 31 + Raise.GetHashCode();
                h = h * 31 + rampShare.GetHashCode();
                for (var i = 0; i < bends.Count; i++) h = h * 31 + bends[i].GetHashCode();
            }
            return h;
        }

        void BuildCurve()
        {
            var hash = Hash();
            // Reuses the cached samples when nothing in Hash changed.
            if (hash == curveHash && samples.Count > 1) return;
            curveHash = hash;
            samples.Clear(); lengths.Clear();

            var controls = new List<Vector3> { from.position };
            if (bends.Count > 0)
            {
                // Sorts a copy of the indices, so the stored order of bends stays as it is.
                var order = new List<int>();
                for (var i = 0; i < bends.Count; i++) order.Add(i);
                order.Sort((p, q) => bends[p].x.CompareTo(bends[q].x));
                foreach (var index in order) controls.Add(BendWorld(index));
            }
            controls.Add(to.position);

            var climb = Raise;

            if (controls.Count == 2)
            {
                // A raised straight street needs inner samples. Ramp is 0 at both ends, so with
                // one segment nothing would lift.
                var segs = climb > 0f ? 16 : 1;
                for (var i = 0; i <= segs; i++) samples.Add(Vector3.Lerp(controls[0], controls[1], i / (float)segs));
            }
            else
            for (var seg = 0; seg < controls.Count - 1; seg++)
            {
                var p1 = controls[seg];
                var p2 = controls[seg + 1];
                // At the ends, missing neighbours are mirrored (2·p1−p2), so the end tangent runs
                // along the first or last span.
                var p0 = seg > 0 ? controls[seg - 1] : p1 * 2f - p2;
                var p3 = seg + 2 < controls.Count ? controls[seg + 2] : p2 * 2f - p1;
                // Later spans skip step 0 because it repeats the previous span's last point. One
                // bend gives 3 controls and 1+2·10=21 samples.
                for (var step = seg == 0 ? 0 : 1; step <= StepsPerSegment; step++)
                {
                    float t = step / (float)StepsPerSegment, t2 = t * t, t3 = t2 * t;
                    // Uniform Catmull-Rom: it gives p1 at t=0 and p2 at t=1, so the curve passes
                    // through every control point.
                    var point = 0.5f * (2f * p1 + (p2 - p0) * t
                        + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                        + (3f * p1 - p0 - 3f * p2 + p3) * t3);
                    samples.Add(point);
                }
            }
            // Lengths are measured before the lift and are not recomputed. Length, Evaluate and
            // texture u therefore use distances along the unraised curve.
            var sum = 0f;
            lengths.Add(0f);
            for (var i = 1; i < samples.Count; i++)
            {
                sum += Vector3.Distance(samples[i - 1], samples[i]);
                lengths.Add(sum);
            }
            // Lifts each sample by the ramp at its share of the total length.
            if (climb > 0f && sum > 0f)
                for (var i = 0; i < samples.Count; i++)
                    samples[i] += Vector3.up * (climb * Ramp(lengths[i] / sum));
        }

        /// <summary>
        /// Product of a rising and a falling smoothstep. With share 0.3, u=0.15 gives 0.5·1=0.5,
        /// and u between 0.3 and 0.7 gives the full height.
        /// </summary>
        float Ramp(float u)
        {
            var share = Mathf.Max(0.01f, rampShare);
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(u / share)) * Mathf.SmoothStep(0f, 1f,
                Mathf.Clamp01((1f - u) / share));
        }

        public float Length
        {
            get
            {
                // Zero when either end is missing; otherwise the last running distance.
                if (!from || !to) return 0f;
                BuildCurve();
                return lengths[lengths.Count - 1];
            }
        }

        /// <summary>
        /// Returns the internal sample list itself; its contents are cleared and refilled whenever
        /// the curve rebuilds.
        /// </summary>
        public IReadOnlyList<Vector3> Polyline { get { BuildCurve(); return samples; } }

        // t = 0 у `from`; если start == to, путь отсчитывается от `to`.
        public Vector3 Evaluate(float t, Transform start = null)
        {
            // t is a share of arc length, not of the spline parameter.
            if (!from || !to) return transform.position;
            BuildCurve();
            t = Mathf.Clamp01(t);
            if (start == to) t = 1f - t;
            var target = t * lengths[lengths.Count - 1];
            // Linear scan for the first sample whose running distance reaches the target. Example:
            // lengths [0,2,5] and t=0.6 give target 3, so the point lies one third of the way from
            // sample 1 to sample 2.
            for (var i = 1; i < samples.Count; i++)
                if (lengths[i] >= target)
                {
                    var span = lengths[i] - lengths[i - 1];
                    return Vector3.Lerp(samples[i - 1], samples[i], span > 0.00001f ? (target - lengths[i - 1]) / span : 0f);
                }
            return samples[samples.Count - 1];
        }

        // force — после перемещения точки; обычный LateUpdate перестраивает
        // меш только когда сменился хэш.
        public void Refresh(bool force = true)
        {
            if (!from || !to) return;
            // Extends the curve hash with appearance fields and the local-to-world matrix, because
            // vertices are stored in local space.
            var h = (Hash() * 31 + width.GetHashCode()) * 31
                  + tileLength.GetHashCode();
            unchecked
            {
                h = h * 31 + textureV.GetHashCode();
                h = h * 31 + slope.GetHashCode() + wallColor.GetHashCode() * 7;
                h = h * 31 + transform.localToWorldMatrix.GetHashCode();
            }
            if (!force && mesh && h == meshHash) return;
            meshHash = h;

            if (!mesh)
            {
                // DontSave keeps this generated mesh out of saved scenes.
                mesh = new Mesh { name = "Editable street", hideFlags = HideFlags.DontSave };
                GetComponent<MeshFilter>().sharedMesh = mesh;
            }

            BuildCurve();
            var count = samples.Count;
            var raised = Raise > 0.001f;
            // Two road vertices per sample. A raised street adds four: copies of the top edges and
            // two base points, so the walls get their own UV and colour.
            var verts = new Vector3[count * (raised ? 6 : 2)];
            var uv = new Vector2[verts.Length];
            var color = new Color[verts.Length];
            var tris = new List<int>((count - 1) * (raised ? 18 : 6));
            var tile = Mathf.Max(0.1f, tileLength);
            float v0 = textureV.x, v1 = textureV.y;

            for (var i = 0; i < count; i++)
            {
                // Central difference between neighbours, one-sided at the ends. Flattening it
                // keeps the road level across its width, and Vector3.right is the fallback when
                // neighbours coincide horizontally.
                var ahead = samples[Mathf.Min(i + 1, count - 1)];
                var behind = samples[Mathf.Max(i - 1, 0)];
                var tangent = ahead - behind;
                tangent.y = 0f;
                var side = tangent.sqrMagnitude > 0.0000001f
                    ? Vector3.Cross(Vector3.up, tangent.normalized) * width * 0.5f
                    : Vector3.right * width * 0.5f;
                var p = samples[i] + Vector3.up * 0.012f;

                var d = i * (raised ? 6 : 2);
                // Вершины — в локальном пространстве улицы.
                verts[d] = transform.InverseTransformPoint(p - side);
                verts[d + 1] = transform.InverseTransformPoint(p + side);
                // Example: with tile 1.8, a sample 3.6 along the road gets u=2, so the texture has
                // repeated twice.
                var u = lengths[i] / tile;
                uv[d] = new Vector2(u, v0);
                uv[d + 1] = new Vector2(u, v1);
                color[d] = color[d + 1] = Color.white;

                if (raised)
                {
                    // The wall foot lies below the road point, at the lower end's height minus
                    // 0.03. Example: width 0.46 and slope 1.35 put the foot 0.31 out from the
                    // centre, against 0.23 at the top.
                    var wallBase = new Vector3(p.x, Mathf.Min(from.position.y, to.position.y) - 0.03f, p.z);
                    var height = p.y - wallBase.y;
                    verts[d + 2] = verts[d];
                    verts[d + 3] = transform.InverseTransformPoint(wallBase - side * slope);
                    verts[d + 4] = verts[d + 1];
                    verts[d + 5] = transform.InverseTransformPoint(wallBase + side * slope);
                    // The wall reuses road texture from its edge inward, in proportion to wall
                    // height over width, capped at 60% of the V range. A wall 0.23 high on a 0.46
                    // road takes 30%.
                    var tuck = Mathf.Min(1f, height / Mathf.Max(0.01f, width))
                        * (v1 - v0) * 0.6f;
                    uv[d + 2] = new Vector2(u, v0);
                    uv[d + 3] = new Vector2(u, v0 + tuck);
                    uv[d + 4] = new Vector2(u, v1);
                    uv[d + 5] = new Vector2(u, v1 - tuck);
                    // Lower wall corners are darkened to 70% with alpha kept, which shades each
                    // wall from top to foot.
                    var shaded = wallColor * 0.7f;
                    shaded.a = wallColor.a;
                    color[d + 2] = color[d + 4] = wallColor;
                    color[d + 3] = color[d + 5] = shaded;
                }

                if (i < count - 1)
                {
                    // n is the next sample's first vertex; each step adds a road quad and, when
                    // raised, two wall quads listed in mirrored order.
                    var n = d + (raised ? 6 : 2);
                    tris.AddRange(new[] { d, d + 1, n + 1, d, n + 1, n });
                    if (raised)
                    {
                        tris.AddRange(new[] { d + 2, n + 2, n + 3, d + 2, n + 3, d + 3 });
                        tris.AddRange(new[] { d + 4, d + 5, n + 5, d + 4, n + 5, n + 4 });
                    }
                }
            }

            // Clearing first lets the vertex count shrink without old triangles pointing past the
            // new array.
            mesh.Clear();
            mesh.vertices = verts;
            mesh.uv = uv;
            mesh.colors = color;
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
        }

        void OnDisable()
        {
            if (!mesh) return;
            // Destroy works only in play mode, so the editor path uses DestroyImmediate; clearing
            // mesh makes the next Refresh create a new one.
            if (Application.isPlaying) Destroy(mesh);
            else DestroyImmediate(mesh);
            mesh = null;
        }
    }
}
