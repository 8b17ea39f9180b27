/*
 * Turns a list of text rows into an odd-r hex grid. Describe maps each character to a kind, a cost
 * taken from the config, and feature flags. The constructor numbers walkable cells row by row and
 * builds each node's neighbour list. It also builds per-feature tables that map node numbers to
 * bit positions and back, for lamps, vents, bridges, braziers and keys, plus the mask of all
 * lamps. Costs are copied into the cells when the map is built, so the map must be built with the
 * config already tuned for the level.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Solnorel
{
    /// <summary>One cell of the map, walkable or not.</summary>
    public sealed class HexCell
    {
        public Vector2Int pos;
        /// <summary>
        /// The raw character as read; cells past the end of a short row hold a space.
        /// </summary>
        public char ch;
        public CellKind kind;
        public bool walkable;
        /// <summary>
        /// Copied from the config when the map is built; zero for cells that are not walkable.
        /// </summary>
        public int cost;
        public LampKind lamp;
        public bool vent;
        public bool brazier;
        public bool key;
        public bool start;
        /// <summary>Index among walkable cells, -1 for the rest.</summary>
        public int node = -1;
    }

    /// <summary>
    /// Pointy-top hexes on an offset ("odd-r") grid: odd rows shift half a
    /// cell to the east, so the neighbour offsets depend on row parity.
    /// </summary>
    public sealed class HexMap
    {
        public readonly int cols;
        public readonly int rows;
        /// <summary>
        /// Indexed [column, row]; every position holds a cell, walkable or not.
        /// </summary>
        public readonly HexCell[,] grid;
        public readonly List<HexCell> nodes = new List<HexCell>();
        /// <summary>
        /// For each node, the node numbers of its walkable neighbours, in the order Dirs lists
        /// them.
        /// </summary>
        public readonly int[][] adj;
        /// <summary>
        /// The first 'P' in row-major order, else node 0, else -1 when the map has no walkable
        /// cell.
        /// </summary>
        public readonly int start;
        public readonly List<int> lampNodes = new List<int>();
        public readonly List<int> ventNodes = new List<int>();
        public readonly List<int> bridgeNodes = new List<int>();
        public readonly List<int> brazierNodes = new List<int>();
        public readonly List<int> keyNodes = new List<int>();
        /// <summary>
        /// By node number: the node's bit position in the lit mask, or -1; lampNodes maps the other
        /// way.
        /// </summary>
        public readonly int[] lampIndex;
        public readonly int[] ventIndex;
        public readonly int[] bridgeIndex;
        public readonly int[] brazierIndex;
        public readonly int[] keyIndex;
        public readonly ulong allLamps;

        public int NodeCount => nodes.Count;
        public int LampCount => lampNodes.Count;

        // odd-r neighbour offsets, chosen by row parity.
        static readonly Vector2Int[] EvenDirs =
        {
            new Vector2Int(+1, 0), new Vector2Int(0, -1), new Vector2Int(-1, -1),
            new Vector2Int(-1, 0), new Vector2Int(-1, +1), new Vector2Int(0, +1),
        };

        /// <summary>
        /// Example: from (2,1) on an odd row the neighbours are (3,1), (3,0), (2,0), (1,1), (2,2),
        /// (3,2).
        /// </summary>
        static readonly Vector2Int[] OddDirs =
        {
            new Vector2Int(+1, 0), new Vector2Int(+1, -1), new Vector2Int(0, -1),
            new Vector2Int(-1, 0), new Vector2Int(0, +1), new Vector2Int(+1, +1),
        };

        public static Vector2Int[] Dirs(int row) => (row & 1) == 0 ? EvenDirs : OddDirs;

        public const float Sqrt3 = 1.7320508f;
        /// <summary>World position of a cell for a pointy-top odd-r grid with no
        /// height: x = s·√3·(c + ½·(r mod 2)), y = −s·1.5·r.</summary>
        public static Vector2 CellToLocal(Vector2Int c, float size)
        {
            // Example with size 1 and cell (2,1): x = 1.732·2.5 ≈ 4.33, y = −1.5; later rows go
            // down toward negative y.
            return new Vector2(size * Sqrt3 * (c.x + 0.5f * (c.y & 1)), -size * 1.5f * c.y);
        }

        /// <summary>Describes one map character.</summary>
        public static void Describe(char ch, GameRulesConfig cfg, out CellKind kind, out int cost, out LampKind lamp, out bool vent, out bool start)
        {
            // The brazier and key results are discarded.
            Describe(ch, cfg, out kind, out cost, out lamp, out vent, out start, out _, out _);
        }

        public static void Describe(char ch, GameRulesConfig cfg, out CellKind kind, out int cost,
            out LampKind lamp, out bool vent, out bool start, out bool brazier, out bool key)
        {
            lamp = LampKind.None;
            vent = false;
            start = false;
            cost = 0;
            brazier = false;
            key = false;
            // Any character not listed, including a space, becomes Void with cost 0 and is not
            // walkable.
            switch (ch)
            {
                case '#':
                    kind = CellKind.Building;
                    break;
                case 'W':
                    kind = CellKind.Water;
                    break;
                case '.':
                    kind = CellKind.Street;
                    cost = cfg.streetCost;
                    break;
                case '~':
                    kind = CellKind.Puddle;
                    cost = cfg.puddleCost;
                    break;
                // Lamp cells are Street kind; the lamp field alone marks them as lamps.
                case 'L':
                    kind = CellKind.Street;
                    cost = cfg.streetCost;
                    lamp = LampKind.Normal;
                    break;
                case 'X':
                    kind = CellKind.Street;
                    cost = cfg.streetCost;
                    lamp = LampKind.Grand;
                    break;
                case 'S':
                    kind = CellKind.Street;
                    cost = cfg.streetCost;
                    lamp = LampKind.Storm;
                    break;
                case 'G':
                    kind = CellKind.Street;
                    cost = cfg.streetCost;
                    vent = true;
                    break;
                case 'F':
                    kind = CellKind.Street;
                    cost = cfg.streetCost;
                    brazier = true;
                    break;
                case 'K':
                    kind = CellKind.Street;
                    cost = cfg.streetCost;
                    key = true;
                    break;
                // A gate costs a street step; GameRules decides whether it can be entered.
                case 'D':
                    kind = CellKind.Gate;
                    cost = cfg.streetCost;
                    break;
                case 'P':
                    kind = CellKind.Street;
                    cost = cfg.streetCost;
                    start = true;
                    break;
                // A bridge uses bridgeCost, not streetCost.
                case 'B':
                    kind = CellKind.Bridge;
                    cost = cfg.bridgeCost;
                    break;
                default:
                    kind = CellKind.Void;
                    break;
            }
        }

        public HexMap(IList<string> map, GameRulesConfig cfg)
        {
            // A null map gives zero rows and columns, no nodes and a start of -1.
            rows = map?.Count ?? 0;
            cols = 0;
            for (var r = 0; r < rows; r++)
                if (map[r] != null && map[r].Length > cols) cols = map[r].Length;

            grid = new HexCell[cols, rows];
            start = -1;
            for (var r = 0; r < rows; r++)
            for (var c = 0; c < cols; c++)
            {
                // Null or short rows are padded with spaces, which read as Void.
                var ch = map[r] != null && c < map[r].Length ? map[r][c] : ' ';
                Describe(ch, cfg, out var kind, out var cost, out var lamp, out var vent, out var isStart, out var brazier, out var key);
                var cell = new HexCell
                {
                    pos = new Vector2Int(c, r),
                    ch = ch,
                    kind = kind,
                    cost = cost,
                    lamp = lamp,
                    vent = vent,
                    brazier = brazier,
                    key = key,
                    start = isStart,
                    walkable = kind == CellKind.Street || kind == CellKind.Puddle || kind == CellKind.Bridge || kind == CellKind.Gate,
                };
                grid[c, r] = cell;
                if (!cell.walkable) continue;
                // Node numbers count up from 0 in row-major order. Changing the loop order
                // renumbers the nodes and every feature index.
                cell.node = nodes.Count;
                nodes.Add(cell);
            }

            var n = nodes.Count;
            adj = new int[n][];
            // Every entry starts at -1, so nodes without the feature read as -1.
            lampIndex = Filled(n);
            ventIndex = Filled(n);
            bridgeIndex = Filled(n);
            brazierIndex = Filled(n);
            keyIndex = Filled(n);
            var neighbours = new List<int>(6);
            for (var i = 0; i < n; i++)
            {
                var cell = nodes[i];
                neighbours.Clear();
                foreach (var d in Dirs(cell.pos.y))
                {
                    var nb = Get(cell.pos + d);
                    if (nb != null && nb.walkable) neighbours.Add(nb.node);
                }

                // ToArray copies the list, so the shared list can be cleared for the next node.
                adj[i] = neighbours.ToArray();
                // Only the first 'P' becomes the start; later ones act as plain street.
                if (cell.start && start < 0) start = i;
                // From the 64th lamp on, cells keep lampIndex -1 and stay out of allLamps, so they
                // cannot be lit and are not needed to win.
                if (cell.lamp != LampKind.None && lampNodes.Count < 63)
                {
                    lampIndex[i] = lampNodes.Count;
                    lampNodes.Add(i);
                }

                if (cell.vent && ventNodes.Count < 63)
                {
                    ventIndex[i] = ventNodes.Count;
                    ventNodes.Add(i);
                }

                // Bridges are picked by kind, not by a flag.
                if (cell.kind == CellKind.Bridge && bridgeNodes.Count < 63)
                {
                    bridgeIndex[i] = bridgeNodes.Count;
                    bridgeNodes.Add(i);
                }

                if (cell.brazier && brazierNodes.Count < 63)
                {
                    brazierIndex[i] = brazierNodes.Count;
                    brazierNodes.Add(i);
                }

                if (cell.key && keyNodes.Count < 63)
                {
                    keyIndex[i] = keyNodes.Count;
                    keyNodes.Add(i);
                }
            }

            if (start < 0 && n > 0) start = 0;
            // The low LampCount bits are set. Example: 3 lamps give (1 << 3) − 1 = 7.
            allLamps = lampNodes.Count == 0 ? 0UL : lampNodes.Count >= 64 ? ulong.MaxValue : (1UL << lampNodes.Count) - 1;
        }

        static int[] Filled(int n)
        {
            var a = new int[n];
            for (var i = 0; i < n; i++) a[i] = -1;
            return a;
        }

        public HexCell Get(Vector2Int p) => Get(p.x, p.y);

        public HexCell Get(int c, int r)
        {
            // Out-of-range coordinates return null instead of throwing.
            if (c < 0 || r < 0 || c >= cols || r >= rows) return null;
            return grid[c, r];
        }

        public HexCell Node(int i) => i >= 0 && i < nodes.Count ? nodes[i] : null;

        public int NodeAt(Vector2Int p)
        {
            var cell = Get(p);
            // Returns -1 both outside the grid and on cells that are not walkable.
            return cell == null ? -1 : cell.node;
        }

        public bool AreNeighbors(int a, int b)
        {
            if (a < 0 || a >= adj.Length) return false;
            // A linear search over at most six entries; an out-of-range b is simply not found.
            return System.Array.IndexOf(adj[a], b) >= 0;
        }
    }
}
