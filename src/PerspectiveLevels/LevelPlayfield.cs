/*
 * Fits a rounded-rectangle play surface around a board's route in the board's local XZ plane and
 * passes that shape to the board's renderers as a clip. Apply measures the route from nodes, floor
 * sprites and street polylines. It grows the route by a corner-aware margin and stretches the
 * ground mesh to match. It then writes the clip rectangle, radius and world-to-local matrix into
 * each renderer's property block and hides decor whose root lies outside. Contains and
 * SurfaceDistance test points against the same shape, so their answers depend on the last Apply.
 * Dispose undoes the clip flag, the hidden renderers and the deactivated decor for the current
 * board.
 */
using UnityEngine;

namespace Solnorel.PerspectiveLevels
{
    /// <summary>
    /// The physical play surface of a world-camera level.
    ///
    /// The whole route lies strictly inside a rounded rectangle, with enough
    /// side margin for the corner radius.  Renderers receive one board-space
    /// box SDF, including any authored corner radius.
    /// </summary>
    public sealed class LevelPlayfield
    {
        /// <summary>
        /// Exact name of the board child whose direct children count as decor; RefreshDecor and
        /// DecorRoot match it by string.
        /// </summary>
        public const string DecorName = "Neighbourhood decor - clear of streets and lamps";

        public Rect Bounds => bounds;
        public Vector2 MinimumSize { get; private set; }
        public float CornerRadius { get; private set; }
        /// <summary>Roadside decor outside the finished play shape.</summary>
        public int ExcludedDecorCount { get; private set; }

        /// <summary>
        /// Smallest margin added on each side of the route bounds, in board-local units.
        /// </summary>
        const float EdgeMargin = 1.2f;
        static readonly int RectId = Shader.PropertyToID("_PlayfieldRect");
        static readonly int RadiusId = Shader.PropertyToID("_PlayfieldCornerRadius");
        static readonly int MatrixId = Shader.PropertyToID("_PlayfieldWorldToLocal");
        static readonly int ClipId = Shader.PropertyToID("_PlayfieldClip");
        /// <summary>
        /// Texture tiling and offset property; Apply sets its tiling so the ground repeats once per
        /// 12 units.
        /// </summary>
        static readonly int TextureId = Shader.PropertyToID("_MainTex_ST");

        readonly LevelCameraSettings rig;
        PerspectiveBoard board;
        readonly System.Collections.Generic.List<PerspectiveStreet> streets = new System.Collections.Generic.List<PerspectiveStreet>();
        readonly System.Collections.Generic.List<Renderer> renderers = new System.Collections.Generic.List<Renderer>();
        readonly System.Collections.Generic.List<Renderer> decorRenderers = new System.Collections.Generic.List<Renderer>();
        /// <summary>
        /// Renderers already given clip properties; Apply skips them while the shape is unchanged,
        /// and Dispose turns their clip off.
        /// </summary>
        readonly System.Collections.Generic.HashSet<Renderer> clipped = new System.Collections.Generic.HashSet<Renderer>();
        /// <summary>
        /// Edit-mode decor renderers that were forced off, mapped to their forceRenderingOff value
        /// from before hiding, so restoring returns the author's own setting.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<Renderer, bool> hidden = new System.Collections.Generic.Dictionary<Renderer, bool>();
        /// <summary>
        /// Play-mode decor objects this class deactivated; only ones that were active get recorded,
        /// so decor the author left inactive stays inactive.
        /// </summary>
        readonly System.Collections.Generic.HashSet<GameObject> disabled = new System.Collections.Generic.HashSet<GameObject>();
        /// <summary>
        /// Scratch list so entries can be removed from hidden after the dictionary has been
        /// iterated.
        /// </summary>
        readonly System.Collections.Generic.List<Renderer> restore = new System.Collections.Generic.List<Renderer>();
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        /// <summary>
        /// Board-local rectangle, where x is local X and y is local Z.
        /// </summary>
        Rect bounds;
        Matrix4x4 matrix;
        /// <summary>
        /// False until the first Apply and again after Dispose, which forces a full re-clip.
        /// </summary>
        bool initialized;
        public LevelPlayfield(LevelCameraSettings settings) => rig = settings;

        public bool Contains(Vector3 worldPoint)
        {
            // With no fitted board, no point counts as inside.
            if (!board) return false;
            Vector3 local = board.transform.InverseTransformPoint(worldPoint);
            // Zero or above means inside, after the edge rag is subtracted.
            return SurfaceDistance(new Vector2(local.x, local.z)) >= 0f;
        }

        /// <summary>
        /// Signed distance to the playfield's rounded outline, minus a small
        /// deterministic rag so the edge reads as irregular without per-frame noise.
        /// </summary>
        public float SurfaceDistance(Vector2 point)
        {
            // Example with bounds centred at the origin, size 10 by 6 and radius 2: point (0,0)
            // gives q = (-3,-1) and box = 2 - 0 - (-1) = 3, the distance to the nearest long edge.
            // The result is 3 - 0.045 = 2.955. Positive means inside, negative outside.
            Vector2 centerOffset = point - bounds.center;
            Vector2 q = new Vector2(Mathf.Abs(centerOffset.x), Mathf.Abs(centerOffset.y))
                - bounds.size * 0.5f + Vector2.one * CornerRadius;
            float box = CornerRadius - Vector2.Max(q, Vector2.zero).magnitude
                - Mathf.Min(Mathf.Max(q.x, q.y), 0f);
            // The rag ranges from 0.011 to 0.079, so it always pulls the boundary slightly inward.
            // It depends only on position, so results repeat across frames.
            float rag = 0.045f
                + 0.018f * Mathf.Sin(point.x * 3.1f + point.y * 2.7f)
                + 0.010f * Mathf.Sin(point.x * 13.7f - point.y * 11.9f)
                + 0.006f * Mathf.Sin(point.x * 39.3f + point.y * 37.1f);
            return box - rag;
        }

        /// <summary>Fits the exact playfield to the committed artwork and clips presenter props.</summary>
        public void Apply()
        {
            if (!rig.board) return;
            if (board != rig.board)
            {
                // Switching boards first undoes every change on the previous board, because the
                // tracked renderers and objects belong to it.
                Dispose();
                board = rig.board;
            }
            Rect route = RouteBounds();
            float radius = rig.playfieldCornerRadius;
            // A non-finite radius falls back to 2.4, and the radius is then held to 0..8.
            if (float.IsNaN(radius) || float.IsInfinity(radius)) radius = 2.4f;
            radius = Mathf.Clamp(radius, 0f, 8f);

            // radius * (1 - √0.5) is how far a corner arc sits inside the square corner, per axis,
            // at its diagonal point; the extra 0.25 keeps route points near a corner inside the
            // curve. For radius 2.4 this is about 0.95, so EdgeMargin 1.2 wins; above about 3.2
            // the radius term wins.
            float marginForRadius = Mathf.Max(
                EdgeMargin,
                radius * (1f - Mathf.Sqrt(0.5f)) + 0.25f);
            // Example: a 10 by 6 route with radius 2.4 gives a minimum of 12.4 by 8.4. Neither
            // side goes below 2.
            MinimumSize = new Vector2(
                Mathf.Max(2f, route.width + marginForRadius * 2f),
                Mathf.Max(2f, route.height + marginForRadius * 2f));
            // Authored sizes can only enlarge the box, and NaN or infinity uses the minimum. The
            // box stays centred on the route either way.
            float width = Size(rig.playfieldWidth, MinimumSize.x);
            float length = Size(rig.playfieldLength, MinimumSize.y);
            var next = new Rect(route.center - new Vector2(width, length) * 0.5f, new Vector2(width, length));
            Matrix4x4 nextMatrix = board.transform.worldToLocalMatrix;
            // Radius is capped at half the shorter side so the two arcs on that side cannot
            // overlap.
            float resolvedRadius = Mathf.Min(radius, Mathf.Min(width, length) * 0.5f);
            // Any change to the shape or the board transform forces every renderer to be
            // re-clipped below.
            bool changed = !initialized || next != bounds || nextMatrix != matrix || resolvedRadius != CornerRadius;
            CornerRadius = resolvedRadius;
            bounds = next;
            matrix = nextMatrix;
            initialized = true;

            // Shared level presentation may use a tablet slab larger than the
            // selected child's play box.  Stretch the exact committed mesh to
            // this route's footprint, keeping the per-level aspect values as
            // authoritative while the camera wraps the resulting play surface.
            Transform ground = board.transform.Find("Paper ground XZ");
            if (ground && ground.TryGetComponent<MeshFilter>(out var groundFilter) && groundFilter.sharedMesh)
            {
                // Scale maps the mesh's own X and Z extent onto width and length; the 0.001 floor
                // avoids dividing by a flat mesh.
                Bounds source = groundFilter.sharedMesh.bounds;
                ground.localScale = new Vector3(
                    width / Mathf.Max(0.001f, source.size.x),
                    ground.localScale.y,
                    length / Mathf.Max(0.001f, source.size.z));
                // Offsetting by the scaled mesh centre puts the mesh centre on the playfield
                // centre even when the mesh is not built around its origin.
                ground.localPosition = new Vector3(
                    bounds.center.x - source.center.x * ground.localScale.x,
                    ground.localPosition.y,
                    bounds.center.y - source.center.z * ground.localScale.z);
                var groundRenderer = ground.GetComponent<Renderer>();
                if (groundRenderer)
                {
                    groundRenderer.GetPropertyBlock(block);
                    // Tiling is one repeat per 12 units, so a width of 24 gives 2; the offset is
                    // reset to zero.
                    block.SetVector(TextureId, new Vector4(width / 12f, length / 12f, 0f, 0f));
                    groundRenderer.SetPropertyBlock(block);
                }
            }

            // Pixels outside the fitted board are cleared to deep ink.
            if (rig.worldCamera)
            {
                rig.worldCamera.clearFlags = CameraClearFlags.SolidColor;
                rig.worldCamera.backgroundColor = new Color(.055f, .048f, .042f, 1f);
            }

            // Inactive children are included, so renderers enabled later already carry the clip.
            board.GetComponentsInChildren(true, renderers);
            foreach (var renderer in renderers)
            {
                // Newly instantiated children need clipping; already clipped
                // renderers are skipped while the playfield is unchanged.
                if (!changed && clipped.Contains(renderer)) continue;
                // A standee's own artwork stays unclipped; everything else is
                // clipped to the exact playfield.
                var standee = renderer.GetComponentInParent<PerspectiveStandee>();
                // Renderers below a standee's artwork count as artwork too, while the standee's
                // other renderers are still clipped.
                bool standeeArtwork = standee && standee.artwork &&
                    (renderer == standee.artwork || renderer.transform.IsChildOf(standee.artwork.transform));
                // Reading the existing block first keeps unrelated properties on the renderer.
                renderer.GetPropertyBlock(block);
                block.SetFloat(ClipId, standeeArtwork ? 0f : 1f);
                block.SetVector(RectId, new Vector4(
                    bounds.xMin, bounds.yMin, bounds.xMax, bounds.yMax));
                block.SetFloat(RadiusId, CornerRadius);
                block.SetMatrix(MatrixId, matrix);
                renderer.SetPropertyBlock(block);
                clipped.Add(renderer);
            }
            // Decor is refreshed on every Apply, changed or not, since decor can move without the
            // shape changing.
            RefreshDecor();
        }

        /// <summary>
        /// Example: requested 5 with minimum 12.4 gives 12.4, and requested 20 gives 20.
        /// </summary>
        static float Size(float requested, float minimum)
        {
            return float.IsNaN(requested) || float.IsInfinity(requested) ? minimum : Mathf.Max(requested, minimum);
        }

        Rect RouteBounds()
        {
            // Starting at the infinities lets the first point set both corners.
            Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            Vector2 max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            void Point(Vector3 world)
            {
                var local = board.transform.InverseTransformPoint(world);
                var p = new Vector2(local.x, local.z);
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
            // Adds the four corners of a square of half-size radius around a world point, in world
            // XZ, before mapping them to board space.
            void Footprint(Vector3 world, float radius)
            {
                Point(world + new Vector3(-radius, 0f, -radius));
                Point(world + new Vector3(-radius, 0f, radius));
                Point(world + new Vector3(radius, 0f, -radius));
                Point(world + new Vector3(radius, 0f, radius));
            }

            if (board.nodes != null)
                foreach (var node in board.nodes)
                {
                    if (!node) continue;
                    // Each node reserves at least 0.65 units, or the actor radius if that is
                    // larger.
                    Footprint(node.transform.position, Mathf.Max(.65f, rig.actorRadius));
                    if (node.floor && node.floor.sprite)
                    {
                        var b = node.floor.sprite.bounds;
                        // Each of the 8 corners of the sprite's 3D bounds is picked by the three
                        // low bits of the index, then carried to world and board space.
                        for (int corner = 0; corner < 8; corner++)
                            Point(node.floor.transform.TransformPoint(new Vector3(
                                (corner & 1) == 0 ? b.min.x : b.max.x,
                                (corner & 2) == 0 ? b.min.y : b.max.y,
                                (corner & 4) == 0 ? b.min.z : b.max.z)));
                    }
                }
            board.GetComponentsInChildren(true, streets);
            foreach (var street in streets)
            {
                if (!street.from || !street.to) continue;
                // A street reserves half its width around each polyline point, and a bridge at
                // either end can widen that.
                float radius = street.width * .5f;
                // A bridge, rather than the road artwork beneath it, owns the
                // vertical tower silhouette on either side.
                foreach (var end in new[] { street.from, street.to })
                    if (end.TryGetComponent<PerspectiveBridge>(out var bridge))
                        radius = Mathf.Max(radius, bridge.deckWidth * .5f + bridge.towerScale * .65f);
                foreach (var point in street.Polyline) Footprint(point, radius);
            }
            // With no nodes or streets, the route is a 2 by 2 box at the origin.
            if (float.IsInfinity(min.x)) return new Rect(-1f, -1f, 2f, 2f);
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        /// <summary>
        /// Works in two passes. First it undoes the hiding for decor that is now inside the shape
        /// or no longer under the decor container. Then it hides the direct decor children that
        /// fall outside.
        /// </summary>
        void RefreshDecor()
        {
            restore.Clear();
            foreach (var pair in hidden)
            {
                // Destroyed renderers are dropped without being restored.
                if (!pair.Key)
                {
                    restore.Add(pair.Key);
                    continue;
                }
                var decorRoot = DecorRoot(pair.Key.transform);
                if (!decorRoot || Contains(decorRoot.position))
                {
                    pair.Key.forceRenderingOff = pair.Value;
                    restore.Add(pair.Key);
                }
            }
            foreach (var renderer in restore) hidden.Remove(renderer);
            disabled.RemoveWhere(go =>
            {
                if (!go) return true;
                // Entries that are still decor and still outside stay disabled; all others are
                // reactivated and dropped.
                if (DecorRoot(go.transform) && !Contains(go.transform.position)) return false;
                go.SetActive(true);
                return true;
            });
            ExcludedDecorCount = 0;
            var decor = board.transform.Find(DecorName);
            if (!decor) return;
            // Only direct children are tested, and only by their own position, not by their
            // renderers' extents.
            foreach (Transform child in decor)
            {
                if (Contains(child.position)) continue;
                ExcludedDecorCount++;
                // In play mode whole objects are deactivated. In the editor only rendering is
                // switched off, so the scene's active states stay as they are.
                if (Application.isPlaying)
                {
                    if (child.gameObject.activeSelf)
                    {
                        disabled.Add(child.gameObject);
                        child.gameObject.SetActive(false);
                    }
                }
                else
                {
                    child.GetComponentsInChildren(true, decorRenderers);
                    foreach (var renderer in decorRenderers)
                    {
                        // The first recorded value is kept, so hiding again does not overwrite the
                        // author's setting with true.
                        if (!hidden.ContainsKey(renderer)) hidden.Add(renderer, renderer.forceRenderingOff);
                        renderer.forceRenderingOff = true;
                    }
                }
            }
        }

        Transform DecorRoot(Transform child)
        {
            // Walks up from the transform and returns the ancestor that is a direct child of the
            // decor container under this board, or null if there is none.
            for (var cursor = child; cursor && cursor != board.transform; cursor = cursor.parent)
                if (cursor.parent && cursor.parent.name == DecorName && cursor.parent.parent == board.transform) return cursor;
            return null;
        }

        /// <summary>
        /// Calling it again does no harm, and afterwards the next Apply re-clips every renderer. It
        /// acts on the current board, which is why Apply calls it before replacing the board.
        /// </summary>
        public void Dispose()
        {
            foreach (var pair in hidden)
                if (pair.Key) pair.Key.forceRenderingOff = pair.Value;
            hidden.Clear();
            foreach (var go in disabled)
                if (go) go.SetActive(true);
            disabled.Clear();
            foreach (var renderer in clipped)
            {
                if (!renderer) continue;
                renderer.GetPropertyBlock(block);
                // Only the clip flag is cleared; the rect, radius and matrix stay in the block.
                block.SetFloat(ClipId, 0f);
                renderer.SetPropertyBlock(block);
            }
            clipped.Clear();
            initialized = false;
        }
    }
}
