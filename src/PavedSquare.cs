using UnityEngine;

namespace Solnorel {
    /// <summary>
    /// Paved triangle between three neighbouring cells: a closed Sprite Shape
    /// with three points that follows the cells' centres, in play and in the
    /// editor (<see cref="ExecuteAlways"/>).
    /// </summary>
    [ExecuteAlways]
    [RequireComponent(typeof(UnityEngine.U2D.SpriteShapeController))]
    public class PavedSquare : MonoBehaviour {
        public CellView[] corners = new CellView[3];
        public bool followCells = true;

        private UnityEngine.U2D.SpriteShapeController ctrl;
        private readonly Vector3[] last = new Vector3[3];

        public UnityEngine.U2D.SpriteShapeController Controller =>
            ctrl == null ? ctrl = GetComponent<UnityEngine.U2D.SpriteShapeController>() : ctrl;

        /// <summary>Build the triangle: corners in the centers of 3 cells.</summary>
        public void Setup(CellView c0, CellView c1, CellView c2) {
            corners = new[] { c0, c1, c2 };
            var sp = Controller.spline;
            sp.Clear();
            sp.isOpenEnded = false;
            for (int i = 0; i < 3; i++) {
                // Linear tangents keep the sides straight; the spline is closed, so three points
                // form a triangle.
                sp.InsertPointAt(i, Local(corners[i].Center));
                sp.SetTangentMode(i, UnityEngine.U2D.ShapeTangentMode.Linear);
            }
            Follow(force: true);
        }

        private Vector3 Local(Vector3 world) {
            Vector3 p = transform.InverseTransformPoint(world);
            p.z = 0f;
            return p;
        }

        private void OnEnable() => Follow(force: true);

        private void Update() {
            if (followCells) Follow(force: false);
        }

        /// <summary>Recalculate the corners if the cell has moved by at least a tiny fraction of a unit.</summary>
        public void Follow(bool force) {
            if (corners == null || corners.Length < 3) return;
            var sp = Controller.spline;
            // A spline that does not have exactly three points is left alone.
            if (sp.GetPointCount() != 3) return;
            for (int i = 0; i < 3; i++) {
                if (corners[i] == null) return;
                Vector3 p = Local(corners[i].Center);
                // Unless forced, a corner is skipped when its cell has moved by less than 1e-4
                // units since the last update.
                if (!force && (p - last[i]).sqrMagnitude < 1e-8f) continue;
                last[i] = p;
                // The spline is only written when the point really differs, which avoids touching
                // the shape every frame.
                if ((sp.GetPosition(i) - p).sqrMagnitude >= 1e-6f) {
                    // The Sprite Shape spline rejects some positions, such as ones too close to a
                    // neighbouring point, with an ArgumentException; the point then keeps its old
                    // position, which is recorded so the move is tried again on the next update.
                    try { sp.SetPosition(i, p); }
                    catch (System.ArgumentException) { last[i] = sp.GetPosition(i); }
                }
            }
        }
    }
}
