/*
 * Builds and incrementally updates the scene objects for a hex-grid night. It creates one cell
 * view per grid glyph that has a prefab, paved triangles between three mutually adjacent walkable
 * cells, streets between adjacent walkable pairs, bridge wiring, one water surface, a plate and
 * scattered decor. Create makes the root and calls Sync, and Sync can be rerun: it reuses every
 * object whose identity still matches and counts changes in a Report. All creation goes through a
 * Spawner delegate and all removal through Kill, while seeds from StableHash make street bends and
 * decor repeat per level id. NightFlow subscribes to the game controller's finish, undo and
 * restart events and runs one coroutine at a time to advance, loop or retry a night.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solnorel {
    /// <summary>
    /// Builds the picture of a night from its level data and keeps it in sync:
    /// cells, paved squares between neighbouring cells, streets, bridges, water
    /// and decor (houses and trees).
    /// </summary>
    public static class LevelViewFactory {
        // ==================================================================
        // Public entry points
        // ==================================================================

        /// <summary>Creates a night's picture from scratch.</summary>
        public static LevelView Create(LevelData level, VisualTheme theme, Transform parent, Spawner spawn = null) {
            // A null spawner falls back to plain Instantiate under the parent.
            spawn = spawn ?? DefaultSpawn;
            var go = new GameObject(ViewName(level));
            // Passing false keeps the new root's local transform as given, so it sits at the
            // parent's origin instead of keeping a world position.
            if (parent != null) go.transform.SetParent(parent, false);
            var view = go.AddComponent<LevelView>();
            view.level = level;
            // Groups exist before Sync runs; Sync calls EnsureGroups again, which is harmless
            // because every branch only fills an empty field.
            EnsureGroups(view, theme, spawn);
            // Decor is forced on the first build, so a new view always gets a scatter when the
            // theme has houses or trees.
            Sync(view, theme, spawn, regenerateDecor: true);
            return view;
        }

        /// <summary>
        /// The "00" format pads the night number, so night 3 gives "Night03_View"; a null level
        /// gives "Night_View".
        /// </summary>
        public static string ViewName(LevelData level) =>
            level != null ? $"Night{level.number:00}_View" : "Night_View";

        /// <summary>Root group under the picture. The order of creation is geometry first, decor last.</summary>
        public static void EnsureGroups(LevelView view, VisualTheme theme, Spawner spawn) {
            var t = view.transform;
            // A plate is spawned only when the view holds none and the theme supplies one; the
            // renderer is looked up in the spawned object or its children.
            if (view.plate == null && theme != null && theme.mapPlate != null) {
                var plate = spawn(theme.mapPlate, t);
                plate.name = "Plate";
                view.plate = plate.GetComponentInChildren<SpriteRenderer>();
            }
            // Group reuses a direct child with the same name, so a view whose fields were cleared
            // reattaches to its old groups instead of duplicating them; creation order also fixes
            // sibling order.
            if (view.squaresRoot == null) view.squaresRoot = Group(t, "Squares");
            if (view.streetsRoot == null) view.streetsRoot = Group(t, "Streets");
            if (view.cellsRoot == null) view.cellsRoot = Group(t, "Cells");
            if (view.decorRoot == null) view.decorRoot = Group(t, "Decor");
        }

        private static Transform Group(Transform parent, string name) {
            var existing = parent.Find(name);
            if (existing != null) return existing;
            var go = new GameObject(name);
            var t = go.transform;
            t.SetParent(parent, false);
            return t;
        }

        // ==================================================================
        // Synchronization
        // ==================================================================

        public struct Report {
            /// <summary>
            /// Counters filled by Sync; cellsRemoved also counts duplicate cell views that were
            /// destroyed.
            /// </summary>
            public int cellsAdded, cellsReplaced, cellsRemoved;
            public int streetsAdded, streetsRemoved;
            public int squaresAdded, squaresRemoved;
            public int decor;
            public override string ToString() =>
                $"клетки +{cellsAdded} ~{cellsReplaced} −{cellsRemoved}; " +
                $"улицы +{streetsAdded} −{streetsRemoved}; " +
                $"площади +{squaresAdded} −{squaresRemoved}; декор {decor}";
        }

        /// <summary>
        /// Glyphs that count as walkable. 'B' is walkable here, but the triangle and street passes
        /// exclude it separately, and ' ' and 'W' are not walkable.
        /// </summary>
        private static bool Walkable(char ch) => ch == '.' || ch == '~' || ch == 'L' || ch == 'X'
                                                 || ch == 'G' || ch == 'P' || ch == 'B';

        /// <summary>
        /// In play mode Destroy is deferred to the end of the frame, while in edit mode Unity
        /// requires DestroyImmediate, so this helper picks by the current mode.
        /// </summary>
        private static void Kill(UnityEngine.Object o) {
            if (o == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(o);
            else UnityEngine.Object.DestroyImmediate(o);
        }

        /// <summary>
        /// Synchronizes the view with its level data. Safe to run repeatedly:
        /// cells and streets are kept that are still appropriate, only those that
        /// differ in glyph are replaced. Decor is regenerated only on request or
        /// when the decor group is empty.
        /// </summary>
        public static Report Sync(LevelView view, VisualTheme theme, Spawner spawn, bool regenerateDecor) {
            var rep = new Report();
            var level = view.level;
            // Without a level or theme nothing changes and an all-zero report comes back.
            if (level == null || theme == null) return rep;
            spawn = spawn ?? DefaultSpawn;
            EnsureGroups(view, theme, spawn);

            // Theme metrics are copied first, because GridToLocal and CenterGrid below depend on
            // the view's current cell size and vertical scale.
            view.cellSize = theme.cellSize;
            view.yScale = theme.yScale;

            // Only a build with no cells recentres the grid, so reruns never shift cells that
            // already exist.
            bool fresh = view.cellsRoot.childCount == 0;
            if (fresh) CenterGrid(view, level);

            // --- Cells: index by coordinate, kill duplicates ---
            var existing = new Dictionary<Vector2Int, CellView>();
            // Inactive cells are included. When two views claim one coordinate, the first found is
            // indexed and every later one is destroyed.
            foreach (var c in view.cellsRoot.GetComponentsInChildren<CellView>(true)) {
                if (existing.ContainsKey(c.coord)) {
                    Kill(c.gameObject);
                    rep.cellsRemoved++;
                    continue;
                }
                existing[c.coord] = c;
            }

            var cells = new Dictionary<Vector2Int, CellView>();
            // Row-major walk; coordinates are (column, row), matching GetChar(q, r).
            for (int r = 0; r < level.Rows; r++) {
                for (int q = 0; q < level.Columns; q++) {
                    var coord = new Vector2Int(q, r);
                    char ch = level.GetChar(q, r);
                    var prefab = theme.CellFor(ch);
                    existing.TryGetValue(coord, out var old);
                    // A glyph with no prefab means no cell there, so any old view at that
                    // coordinate is destroyed.
                    if (prefab == null) {
                        if (old != null) {
                            Kill(old.gameObject);
                            rep.cellsRemoved++;
                        }
                        existing.Remove(coord);
                        continue;
                    }
                    // Same glyph as before: the existing object is reused untouched, including a
                    // hand-edited position.
                    if (old != null && old.symbol == ch) {
                        cells[coord] = old;
                        existing.Remove(coord);
                        continue;
                    }
                    // A new cell goes to its grid position, but a replaced one inherits the old
                    // object's local position, so manual placement survives a glyph change.
                    Vector3 local = view.GridToLocal(coord);
                    if (old != null) {
                        local = old.transform.localPosition;
                        Kill(old.gameObject);
                        existing.Remove(coord);
                        rep.cellsReplaced++;
                    } else {
                        rep.cellsAdded++;
                    }
                    var go = spawn(prefab.gameObject, view.cellsRoot);
                    go.name = $"Cell {q},{r} '{ch}'";
                    go.transform.localPosition = local;
                    var cv = go.GetComponent<CellView>();
                    cv.coord = coord;
                    cv.symbol = ch;
                    cells[coord] = cv;
                }
            }
            // Whatever is still indexed lies at a coordinate the loop no longer visits, for
            // example after the grid shrank, and is destroyed.
            foreach (var leftover in existing) {
                if (leftover.Value != null) {
                    Kill(leftover.Value.gameObject);
                    rep.cellsRemoved++;
                }
            }

            // --- Triangles of mutually adjacent cells and their edges ---
            var wantedTriples = new HashSet<(Vector2Int, Vector2Int, Vector2Int)>();
            var wantedPairs = new HashSet<(Vector2Int, Vector2Int)>();
            foreach (var kv in cells) {
                var c = kv.Key;
                char chA = level.GetChar(c.x, c.y);
                if (!Walkable(chA) || chA == 'B') continue;
                var nb = new List<Vector2Int>();
                // Neighbour offsets are requested per row, so the same direction list can differ
                // between rows.
                foreach (var d in HexMap.Dirs(c.y)) {
                    var q = c + d;
                    char chB = level.GetChar(q.x, q.y);
                    if (!Walkable(chB) || chB == 'B') continue;
                    // Only neighbours that actually got a cell view take part, so glyphs without a
                    // prefab never form a triangle.
                    if (cells.ContainsKey(q)) nb.Add(q);
                }
                for (int i = 0; i < nb.Count; i++) {
                    for (int j = i + 1; j < nb.Count; j++) {
                        // Two neighbours of c that also neighbour each other close a triangle with
                        // c.
                        if (!IsNeighbor(nb[i], nb[j])) continue;
                        var tri = Sort3(c, nb[i], nb[j]);
                        // Sorting gives one key whatever corner the triangle was found from, so a
                        // repeat from its other two corners is skipped here.
                        if (!wantedTriples.Add(tri)) continue;
                        wantedPairs.Add(Sort2(tri.Item1, tri.Item2));
                        wantedPairs.Add(Sort2(tri.Item1, tri.Item3));
                        wantedPairs.Add(Sort2(tri.Item2, tri.Item3));
                    }
                }
            }

            var keptTriples = new HashSet<(Vector2Int, Vector2Int, Vector2Int)>();
            // A square survives only if its three corners are the current cell objects of a wanted
            // triangle not already kept; all squares go when the theme has no square prefab.
            foreach (var sq in view.squaresRoot.GetComponentsInChildren<PavedSquare>(true)) {
                bool ok = sq.corners != null && sq.corners.Length == 3
                          && sq.corners[0] != null && sq.corners[1] != null && sq.corners[2] != null;
                if (ok) {
                    var tri = Sort3(sq.corners[0].coord, sq.corners[1].coord, sq.corners[2].coord);
                    // corners must actually be THOSE cells, not other ones by the same coordinate
                    ok = wantedTriples.Contains(tri) && !keptTriples.Contains(tri)
                         && cells.TryGetValue(tri.Item1, out var cA) && cA == Find(sq.corners, tri.Item1)
                         && cells.TryGetValue(tri.Item2, out var cB) && cB == Find(sq.corners, tri.Item2)
                         && cells.TryGetValue(tri.Item3, out var cC) && cC == Find(sq.corners, tri.Item3);
                    if (ok) keptTriples.Add(tri);
                }
                if (!ok || theme.square == null) {
                    Kill(sq.gameObject);
                    rep.squaresRemoved++;
                }
            }
            // Squares sit at the local origin because Setup places the spline points from the
            // corner cells' centres.
            if (theme.square != null) {
                foreach (var tri in wantedTriples) {
                    if (keptTriples.Contains(tri)) continue;
                    var go = spawn(theme.square.gameObject, view.squaresRoot);
                    go.name = $"Square {tri.Item1.x},{tri.Item1.y}";
                    go.transform.localPosition = Vector3.zero;
                    go.GetComponent<PavedSquare>().Setup(cells[tri.Item1], cells[tri.Item2], cells[tri.Item3]);
                    rep.squaresAdded++;
                }
            }

            // --- Roads: every adjacent pair of cells ---
            // The bend is taken from a seed derived from the level id.
            var rnd = new System.Random(StableHash(level.id) ^ 0x5bd1e995);
            // Each adjacent walkable pair with two cells and no 'B' end is found from both ends;
            // Sort2 folds both into one key.
            var wantedRoads = new HashSet<(Vector2Int, Vector2Int)>();
            foreach (var kv in cells) {
                var c = kv.Key;
                if (!Walkable(level.GetChar(c.x, c.y))) continue;
                foreach (var d in HexMap.Dirs(c.y)) {
                    var q = c + d;
                    if (!Walkable(level.GetChar(q.x, q.y))) continue;
                    if (!cells.ContainsKey(q)) continue;
                    // a link touching a bridge cell gets no street
                    if (level.GetChar(c.x, c.y) == 'B' || level.GetChar(q.x, q.y) == 'B') continue;
                    wantedRoads.Add(Sort2(c, q));
                }
            }
            var keptRoads = new HashSet<(Vector2Int, Vector2Int)>();
            // A street is kept only when its key is wanted, not yet kept, its bridge flag agrees
            // with the glyphs, and both ends are the current cell objects.
            foreach (var st in view.streetsRoot.GetComponentsInChildren<StreetLink>(true)) {
                bool ok = st.a != null && st.b != null;
                if (ok) {
                    var key = Sort2(st.a.coord, st.b.coord);
                    bool bridge = level.GetChar(key.Item1.x, key.Item1.y) == 'B'
                                  || level.GetChar(key.Item2.x, key.Item2.y) == 'B';
                    ok = wantedRoads.Contains(key) && !keptRoads.Contains(key)
                         && st.bridgeLink == bridge
                         && cells.TryGetValue(st.a.coord, out var cellA) && cellA == st.a
                         && cells.TryGetValue(st.b.coord, out var cellB) && cellB == st.b;
                    if (ok) keptRoads.Add(key);
                }
                if (!ok) {
                    Kill(st.gameObject);
                    rep.streetsRemoved++;
                }
            }
            // Missing streets are spawned; with no usable prefab the pair is skipped and not
            // counted.
            foreach (var pair in wantedRoads) {
                if (keptRoads.Contains(pair)) continue;
                bool isBridge = level.GetChar(pair.Item1.x, pair.Item1.y) == 'B'
                                || level.GetChar(pair.Item2.x, pair.Item2.y) == 'B';
                var src = isBridge && theme.bridgeStreet != null ? theme.bridgeStreet : theme.street;
                if (src == null) continue;
                var go = spawn(src.gameObject, view.streetsRoot);
                go.name = $"Street {pair.Item1.x},{pair.Item1.y} - {pair.Item2.x},{pair.Item2.y}";
                go.transform.localPosition = Vector3.zero;
                var st = go.GetComponent<StreetLink>();
                st.bridgeLink = isBridge;
                // Streets along the edge of a paved square stay straight.
                float bend = 0f;
                // NextDouble lies in [0,1), so the factor lies in [-1,1): with streetBend 0.3 and
                // a draw of 0.75 the bend is 0.5 × 0.3 = 0.15.
                if (!isBridge && !wantedPairs.Contains(pair) && theme.streetBend > 0f)
                    bend = (float)(rnd.NextDouble() * 2.0 - 1.0) * theme.streetBend;
                st.Setup(cells[pair.Item1], cells[pair.Item2], bend, theme.streetWidth);
                rep.streetsAdded++;
            }

            // Bridges: we collect the walkable neighbour cells already built at this moment.
            foreach (var kv in cells) {
                var c = kv.Value;
                if (c == null || c.bridge == null) continue;
                var neighbours = new List<CellView>();
                foreach (var d in HexMap.Dirs(kv.Key.y)) {
                    var q = kv.Key + d;
                    if (!Walkable(level.GetChar(q.x, q.y))) continue;
                    if (cells.TryGetValue(q, out var nb)) neighbours.Add(nb);
                }
                c.bridge.Setup(c, neighbours);
            }

            // Water: one plane
            var water = view.GetComponentInChildren<WaterSurface>(true);
            if (water == null && theme.water != null) {
                var go = spawn(theme.water.gameObject, view.transform);
                go.name = "Water";
                go.transform.localPosition = Vector3.zero;
                water = go.GetComponent<WaterSurface>();
            }
            if (water != null) {
                // View and style are reassigned on every run so the water follows the current
                // level data.
                water.view = view;
                water.style = level.waterStyle;
            }

            // The cell index is rebuilt after all cells are added or removed, and the water
            // refresh runs after that.
            view.Reindex();
            if (water != null) water.Refresh();

            // Plate: fit on a fresh build, or when a non-simple plate has no size yet
            if (fresh || (view.plate != null && view.plate.drawMode != SpriteDrawMode.Simple
                          && view.plate.size.sqrMagnitude < 0.01f))
                view.FitPlateAndFrame(theme.plateMargin);

            // Decor is also rebuilt whenever its group is empty, so a theme without houses or
            // trees triggers a clear-and-return on every Sync.
            if (regenerateDecor || view.decorRoot.childCount == 0)
                rep.decor = Decorate(view, theme, spawn);
            return rep;
        }

        /// <summary>
        /// Linear search returning the first non-null corner with that coordinate, or null.
        /// </summary>
        private static CellView Find(CellView[] arr, Vector2Int coord) {
            foreach (var c in arr) if (c != null && c.coord == coord) return c;
            return null;
        }

        // ==================================================================
        // Positioning
        // ==================================================================

        /// <summary>Zero the offset and align the bounding box centre of all cells to (0,0).</summary>
        public static void CenterGrid(LevelView view, LevelData level) {
            // The offset ends at zero when every glyph is a space; otherwise it becomes the
            // negated centre of the positions GridToLocal returns after this reset.
            view.gridOffset = Vector2.zero;
            Bounds b = default;
            bool any = false;
            for (int r = 0; r < level.Rows; r++) {
                for (int q = 0; q < level.Columns; q++) {
                    // Only space glyphs are skipped, so glyphs without a prefab still widen the
                    // bounds.
                    if (level.GetChar(q, r) == ' ') continue;
                    Vector3 p = view.GridToLocal(new Vector2Int(q, r));
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            // Example: positions spanning x 0 to 4 and y 0 to 2 have centre (2, 1), giving offset
            // (−2, −1).
            if (any) view.gridOffset = -(Vector2)b.center;
        }

        // ==================================================================
        // Decor
        // ==================================================================

        /// <summary>
        /// Scatters houses and trees over the map area, away from walkable cells,
        /// water, bridges and streets, with a density that changes from the centre
        /// to the edge. The layout is seeded by the level id, so it repeats.
        /// </summary>
        public static int Decorate(LevelView view, VisualTheme theme, Spawner spawn) {
            spawn = spawn ?? DefaultSpawn;
            var level = view.level;
            if (level == null || view.decorRoot == null) return 0;
            // Children are destroyed from the last index down; in play mode they stay until the
            // frame ends, but none are reused.
            for (int i = view.decorRoot.childCount - 1; i >= 0; i--) Kill(view.decorRoot.GetChild(i).gameObject);
            if (theme.houses.Count == 0 && theme.trees.Count == 0) return 0;
            // The unmixed hash seeds the scatter, so one id gives the same layout as long as
            // cells, streets and theme are unchanged.
            var rnd = new System.Random(StableHash(level.id));

            // Cell positions are taken from the built cells where present, otherwise from the grid.
            var cellPos = new List<(Vector3 pos, char ch)>();
            Bounds bounds = default; bool any = false;
            for (int r = 0; r < level.Rows; r++) {
                for (int q = 0; q < level.Columns; q++) {
                    char ch = level.GetChar(q, r);
                    if (ch == ' ') continue;
                    var coord = new Vector2Int(q, r);
                    var cv = view.GetCell(coord);
                    // Built cells report their centre in world space, converted to view-local; z
                    // is flattened so all decor lies in one plane.
                    Vector3 p = cv != null ? view.transform.InverseTransformPoint(cv.Center)
                                           : view.GridToLocal(coord);
                    p.z = 0f;
                    cellPos.Add((p, ch));
                    if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
                    else bounds.Encapsulate(p);
                }
            }
            if (!any) return 0;
            // Bounds.Expand grows the size, so each side moves out by half: with cellSize 1,
            // extents grow by 0.45 in x and 0.35 in y.
            bounds.Expand(new Vector3(theme.cellSize * 0.9f, theme.cellSize * 0.7f, 0f));

            var streets = view.streetsRoot != null ? view.streetsRoot.GetComponentsInChildren<StreetLink>(true) : new StreetLink[0];
            // The floor of 0.1 keeps the candidate loops finite when spacing is zero or negative.
            float spacing = Mathf.Max(0.1f, theme.houseSpacing);
            int count = 0, row = 0;

            // Candidates form a staggered lattice from top to bottom: rows 0.62 × spacing apart,
            // odd rows shifted by half a spacing.
            for (float y = bounds.max.y; y > bounds.min.y; y -= spacing * 0.62f, row++) {
                float shift = (row % 2) == 1 ? spacing * 0.5f : 0f;
                for (float x = bounds.min.x + shift; x < bounds.max.x; x += spacing) {
                    // Jitter is up to ±0.3 spacing in x and ±0.25 in y; it is drawn for every
                    // candidate, so rejections never shift the later sequence.
                    Vector3 p = new Vector3(x + (float)(rnd.NextDouble() - 0.5) * spacing * 0.6f,
                                            y + (float)(rnd.NextDouble() - 0.5) * spacing * 0.5f, 0f);
                    float best = float.MaxValue; char bestCh = ' ';
                    bool clear = true;
                    Vector3 worldP = Vector3.zero;
                    foreach (var e in cellPos) {
                        // Vertical distance is divided by yScale, floored at 0.3, to undo the
                        // squash: with yScale 0.5, a dy of 0.4 counts as 0.8.
                        float dx = p.x - e.pos.x, dy = (p.y - e.pos.y) / Mathf.Max(0.3f, view.yScale);
                        float d = Mathf.Sqrt(dx * dx + dy * dy);
                        if (d < best) { best = d; bestCh = e.ch; }
                        // A candidate is rejected if it is too close to any walkable cell, or to
                        // any 'W' or 'B' cell, within the theme's clearances.
                        if (Walkable(e.ch) && d < theme.junctionClearance) clear = false;
                        if (e.ch == 'W' || e.ch == 'B') if (d < theme.waterClearance) clear = false;
                    }
                    if (!clear || bestCh == ' ') continue;
                    // Street distances are measured in world space, so the point is converted
                    // before the check.
                    worldP = view.transform.TransformPoint(p);
                    foreach (var st in streets) {
                        if (st != null && st.DistanceTo(worldP) < theme.streetClearance) { clear = false; break; }
                    }
                    if (!clear) continue;

                    // nx and ny map the expanded bounds to [−1, 1]; ring takes the larger
                    // magnitude. At (0.5, −0.8) ring is 0.8, so the lerp uses 0.64 and the point
                    // stays only when the draw is at most that density.
                    float nx = (p.x - bounds.center.x) / Mathf.Max(0.01f, bounds.extents.x);
                    float ny = (p.y - bounds.center.y) / Mathf.Max(0.01f, bounds.extents.y);
                    float ring = Mathf.Clamp01(Mathf.Max(Mathf.Abs(nx), Mathf.Abs(ny)));
                    float density = Mathf.Lerp(theme.houseDensityCenter, theme.houseDensityEdge, ring * ring);
                    if (rnd.NextDouble() > density) continue;

                    // Trees are used when any exist and either no houses exist or the draw falls
                    // under treeChance; that draw is made only when both lists are non-empty.
                    var list = (theme.trees.Count > 0 && (theme.houses.Count == 0 || rnd.NextDouble() < theme.treeChance))
                        ? theme.trees : theme.houses;
                    // A null entry in the chosen list skips the candidate without counting it.
                    var prefab = list[rnd.Next(list.Count)];
                    if (prefab == null) continue;
                    var go = spawn(prefab, view.decorRoot);
                    go.transform.localPosition = p;
                    count++;
                }
            }
            return count;
        }

        // ==================================================================
        // Helpers
        // ==================================================================

        private static bool IsNeighbor(Vector2Int a, Vector2Int b) {
            // Uses the offsets of a's row only, matching how neighbours were gathered above.
            foreach (var d in HexMap.Dirs(a.y)) {
                if (a + d == b) return true;
            }
            return false;
        }

        /// <summary>
        /// Less orders by row, then column, so Sort2 gives one key for an unordered pair.
        /// </summary>
        private static (Vector2Int, Vector2Int) Sort2(Vector2Int a, Vector2Int b) =>
            Less(a, b) ? (a, b) : (b, a);

        /// <summary>
        /// Three compare-and-swap steps sort any three coordinates into that same order.
        /// </summary>
        private static (Vector2Int, Vector2Int, Vector2Int) Sort3(Vector2Int a, Vector2Int b, Vector2Int c) {
            if (Less(b, a)) { var t = a; a = b; b = t; }
            if (Less(c, b)) { var t = b; b = c; c = t; }
            if (Less(b, a)) { var t = a; a = b; b = t; }
            return (a, b, c);
        }

        private static bool Less(Vector2Int a, Vector2Int b) =>
            a.y < b.y || (a.y == b.y && a.x < b.x);

        /// <summary>
        /// Unlike string.GetHashCode, the value is the same in every run: h = h × 31 + char with
        /// wraparound, then the sign bit is cleared. Null and "" both give 23; "A" gives 23 × 31 +
        /// 65 = 778.
        /// </summary>
        public static int StableHash(string s) {
            unchecked {
                int h = 23;
                if (s != null) foreach (char ch in s) h = h * 31 + ch;
                return h & int.MaxValue;
            }
        }

        /// <summary>
        /// Default spawner: Instantiate as a child of the given parent.
        /// </summary>
        public static GameObject DefaultSpawn(GameObject prefab, Transform parent) =>
            UnityEngine.Object.Instantiate(prefab, parent);

        /// <summary>Creates an instance of a prefab under the given parent.</summary>
        public delegate GameObject Spawner(GameObject prefab, Transform parent);
    }

    /// <summary>
    /// Moves play on after a night ends: on a win, waits, fades to black and
    /// starts the next night (or the campaign again); on a loss, waits and
    /// restarts the night if it is still lost.
    ///
    /// Does nothing without a game controller.
    /// </summary>
    public class NightFlow : MonoBehaviour {
        /// <summary>
        /// Both holds are passed to WaitForSeconds, as is fadeTime to the fade calls.
        /// </summary>
        [Tooltip("Сколько любоваться освещённым районом перед следующей ночью, сек.")]
        public float winHold = 2.4f;
        [Tooltip("Сколько ждать в темноте после поражения (можно успеть нажать «Назад»), сек.")]
        public float lostHold = 3.6f;
        public float fadeTime = 0.7f;
        [Tooltip("После последней ночи начать кампанию сначала.")]
        public bool loopCampaign = true;

        public GameController controller;
        public DarknessController darkness;

        /// <summary>
        /// The pending transition; at most one runs, because every start or event cancels the
        /// previous one.
        /// </summary>
        private Coroutine routine;

        /// <summary>
        /// Missing references are found in the scene, and subscriptions are paired with the
        /// removals in OnDisable, so re-enabling never subscribes twice.
        /// </summary>
        private void OnEnable() {
            if (controller == null) controller = UnityEngine.Object.FindFirstObjectByType<GameController>();
            if (darkness == null) darkness = UnityEngine.Object.FindFirstObjectByType<DarknessController>();
            if (controller == null) return;
            controller.Finished += OnFinished;
            controller.Undone += Cancel;
            controller.Restarted += Cancel;
        }

        private void OnDisable() {
            if (controller == null) return;
            controller.Finished -= OnFinished;
            controller.Undone -= Cancel;
            controller.Restarted -= Cancel;
        }

        /// <summary>
        /// Undo or restart during a wait drops the pending transition.
        /// </summary>
        private void Cancel() {
            if (routine != null) StopCoroutine(routine);
            routine = null;
        }

        private void OnFinished(GameStatus status) {
            Cancel();
            // Any status other than Won takes the loss path.
            routine = StartCoroutine(status == GameStatus.Won ? Won() : Lost());
        }

        /// <summary>
        /// The fade is yielded, so the level switch comes only after it.
        /// </summary>
        private System.Collections.IEnumerator Won() {
            yield return new WaitForSeconds(winHold);
            // Fade to black before the level changes.
            if (darkness != null)
                yield return darkness.FadeBlackout(1f, fadeTime);
            // The field is cleared before the controller calls, so a Cancel raised during them
            // finds nothing to stop.
            routine = null;
            // After the last night without looping, the blackout is faded back out without
            // waiting, and no level change happens.
            if (!controller.IsLastLevel) controller.PlayNext();
            else if (loopCampaign) controller.Play(0);
            else if (darkness != null) darkness.FadeBlackout(0f, fadeTime);
        }

        private System.Collections.IEnumerator Lost() {
            yield return new WaitForSeconds(lostHold);
            // Retry the same night if it is still lost.
            routine = null;
            // The retry happens only if the night is still lost after the wait.
            if (controller.Status == GameStatus.Lost) controller.Restart();
        }
    }
}
