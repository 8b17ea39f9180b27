/*
 * Draws water as one flat quad around all water cells, while the material's shader shapes the
 * shore from arrays passed through a MaterialPropertyBlock. Rebuild resizes the quad when its hash
 * changes. Push runs every LateUpdate and turns each cell into a seeded blob with optional smaller
 * petals, land pads into keep-out circles, and land streets into keep-out segments. All of these
 * are sent in world XZ, with radii scaled by the transform's x scale.
 */
using System;
using UnityEngine;

namespace Solnorel.PerspectiveLevels {
    [ExecuteAlways][RequireComponent(typeof(MeshFilter),typeof(MeshRenderer))]
    public sealed class PerspectiveWater : MonoBehaviour {
        [Tooltip("Центры клеток воды и мостов (локальные координаты).")]
        public Vector3[] cells = new Vector3[0];
        [Tooltip("Площадки на суше рядом с водой: берег держится от них на расстоянии.")]
        public Vector3[] land = new Vector3[0];
        [Tooltip("Улицы на суше рядом с водой (локальные x,z начала и конца).")]
        public Vector4[] landStreets = new Vector4[0];
        [Tooltip("Размер клетки карты.")] public float cellRadius = 2.85f;
        [Tooltip("Радиус капли воды в долях клетки.")][Range(0.4f,1.3f)]
        public float waterRadius = 0.95f;
        [Tooltip("Отступ берега от площадки на суше.")][Min(0)]
        public float landRadius = 1.35f;
        [Tooltip("Отступ берега от оси улицы на суше.")][Min(0)]
        public float streetClearance = 0.6f;
        [Tooltip("Плавность слияния капель.")][Range(0.05f,3f)]
        public float smooth = 0.8f;
        [Min(0)] public float margin = 3;
        [Tooltip("Насколько рваные края: к каждой капле добавляются «лепестки» разного размера.")]
        [Range(0f,1f)] public float chaos = 0.75f;
        [Tooltip("Номер раскладки лепестков — поменяйте, чтобы озеро стало другой формы.")]
        public int seed = 1;
        /// <summary>
        /// Fixed sizes cap what is sent: extra blobs, pads and segments are dropped, and unused
        /// slots are zeroed.
        /// </summary>
        readonly Vector4[] water = new Vector4[48];
        readonly Vector4[] landPts = new Vector4[48];
        readonly Vector4[] segs = new Vector4[64];
        Mesh mesh; MaterialPropertyBlock block; MeshRenderer meshRenderer;
        static readonly int WaterId = Shader.PropertyToID("_WaterPts"),
            WaterCountId = Shader.PropertyToID("_WaterCount"),
            LandId = Shader.PropertyToID("_LandPts"),
            LandCountId = Shader.PropertyToID("_LandCount"),
            SegId = Shader.PropertyToID("_LandSegs"),
            SegCountId = Shader.PropertyToID("_LandSegCount"),
            SegWidthId = Shader.PropertyToID("_LandSegWidth"),
            SmoothId = Shader.PropertyToID("_Smooth");
        int builtHash;

        /// <summary>
        /// Zeroing builtHash makes the first Rebuild run.
        /// </summary>
        void OnEnable() { builtHash = 0; Rebuild(); Push(); }
        void LateUpdate() { Rebuild(); Push(); }

        int Hash() {
            // Covers cells, cellRadius, chaos, seed and margin only; land, streets and the
            // transform feed Push, which runs every frame anyway.
            var h = 17; foreach (var c in cells) h = h * 31 + c.GetHashCode();
            h = h * 31 + cellRadius.GetHashCode(); h = h * 31 + chaos.GetHashCode() + seed * 7;
            h = h * 31 + margin.GetHashCode(); return h;
        }

        public void Rebuild() {
            var hash = Hash(); if (mesh && hash == builtHash) return; builtHash = hash;
            if (!mesh) { mesh = new Mesh { name = "Water from map", hideFlags = HideFlags.DontSave }; GetComponent<MeshFilter>().sharedMesh = mesh; }
            // With no cells, the mesh stays empty.
            mesh.Clear(); if (cells == null || cells.Length == 0) return;
            var min = cells[0]; var max = cells[0]; foreach (var c in cells) {
                min = Vector3.Min(min, c); max = Vector3.Max(max, c); }
            // Pads the cells' bounding box by cellRadius·1.4 plus margin. Cells from x=0 to 10
            // with radius 2.85 and margin 3 give a quad from −6.99 to 16.99.
            var margin = cellRadius * 1.4f + this.margin;
            var y = cells[0].y;
            // The quad lies at the first cell's local height, and its corners run clockwise seen
            // from above, so it faces up.
            mesh.vertices = new[] {
                new Vector3(min.x - margin, y, min.z - margin), new Vector3(min.x - margin, y, max.z + margin),
                new Vector3(max.x + margin, y, max.z + margin), new Vector3(max.x + margin, y, min.z - margin)
            }; mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 }; mesh.RecalculateBounds();
        }

        void Push() {
            if (!meshRenderer) meshRenderer = GetComponent<MeshRenderer>(); if (block == null) block = new MaterialPropertyBlock();
            // Reading the block first keeps other properties already set on the renderer.
            meshRenderer.GetPropertyBlock(block);
            var s = Mathf.Abs(transform.lossyScale.x);
            var count = 0;
            // Petals per cell: 2 for up to 16 cells, 1 for 17 to 24, and 0 beyond that; cells
            // after the 48th get no blob.
            var density = cells.Length * 3 > water.Length ? (cells.Length * 2 > water.Length ? 0 : 1) : 2;
            for (var i = 0; i < cells.Length && count < water.Length; i++) {
                // Seeds from seed, cell index and position rounded to 0.1, so each cell keeps the
                // same shape every frame but changes when cells are reordered.
                var rnd = new System.Random(seed * 7919 + i * 104729
                    + Mathf.RoundToInt(cells[i].x * 10) * 31 + Mathf.RoundToInt(cells[i].z * 10));
                float Rand() => (float)rnd.NextDouble(); var radius = cellRadius * waterRadius;
                // With chaos 0 there is no jitter, the blob radius is exactly
                // cellRadius·waterRadius, and petals sit on the cell centre.
                var center = new Vector3(Rand() - .5f, 0, Rand() - .5f) * cellRadius * .35f * chaos;
                var world = transform.TransformPoint(cells[i] + center);
                // Packs world x, world z and scaled radius; w is unused.
                water[count++] = new Vector4(world.x, world.z,
                    radius * Mathf.Lerp(1f, .78f + .3f * Rand(), chaos) * s, 0);
                for (var petal = 0; petal < density && count < water.Length; petal++) {
                    var angle = Rand() * Mathf.PI * 2f;
                    // Petals sit 0.45–0.8 cell radii out, scaled by chaos, and have 0.32–0.57 of
                    // the main radius.
                    var distance = cellRadius * (0.45f + 0.35f * Rand()) * chaos;
                    var offset = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * distance;
                    var edge = transform.TransformPoint(cells[i] + offset);
                    water[count++] = new Vector4(edge.x, edge.z,
                        radius * (.32f + .25f * Rand()) * s, 0);
                }
            }
            for (var i = count; i < water.Length; i++) water[i] = Vector4.zero;
            var landCount = land == null ? 0 : Mathf.Min(land.Length, landPts.Length);
            for (var i = 0; i < landPts.Length; i++)
                if (i < landCount) {
                    var world = transform.TransformPoint(land[i]);
                    landPts[i] = new Vector4(world.x, world.z, landRadius * s, 0);
                } else landPts[i] = Vector4.zero;
            // Each entry packs local start x,z in x,y and end x,z in z,w, taken at local height 0.
            var segCount = landStreets == null ? 0 : Mathf.Min(landStreets.Length, segs.Length);
            for (var i = 0; i < segs.Length; i++)
                if (i < segCount) {
                    var a = transform.TransformPoint(new Vector3(landStreets[i].x, 0, landStreets[i].y));
                    var b = transform.TransformPoint(new Vector3(landStreets[i].z, 0, landStreets[i].w));
                    segs[i] = new Vector4(a.x, a.z, b.x, b.z);
                } else segs[i] = Vector4.zero;
            block.SetVectorArray(WaterId, water);
            block.SetFloat(WaterCountId, count);
            block.SetVectorArray(LandId, landPts);
            block.SetFloat(LandCountId, landCount);
            block.SetVectorArray(SegId, segs);
            block.SetFloat(SegCountId, segCount);
            // Clearance and smoothing are scaled like the radii, so the shore keeps its shape when
            // the object is scaled.
            block.SetFloat(SegWidthId, streetClearance * s);
            block.SetFloat(SmoothId, smooth * s);
            meshRenderer.SetPropertyBlock(block);
        }

        void OnDisable() { if (!mesh) return;
            // Destroy works only in play mode, so the editor path uses DestroyImmediate; clearing
            // mesh makes the next Rebuild create a new one.
            if (Application.isPlaying) Destroy(mesh); else DestroyImmediate(mesh); mesh = null; }
    }
}
