/*
 * Checks how HexMap parses glyph rows into cells and nodes, how it links neighbours on a grid
 * whose odd rows are shifted east, and how GameRules.Stars scores a result. Each map is built
 * through Night, and cells are compared by grid position, so the checks do not depend on node
 * numbering.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Solnorel.Tests.Rules
{
    public class HexMapTests
    {
        [Fact]
        public void Neighbours_FollowOddRowsShiftedEast()
        {
            // A 3×3 all-street grid, so every cell that should be a neighbour exists.
            var n = new Night("...|...|...");
            // Maps a cell's adjacency list to grid positions sorted by row, then by column, so the
            // comparison ignores the order of adjacency.
            List<Vector2Int> Around(int c, int r) => n.map.adj[n.N(c, r)].Select(i => n.map.nodes[i].pos)
                .OrderBy(p => p.y).ThenBy(p => p.x).ToList();
            // Turns flat x, y pairs into a list of positions.
            List<Vector2Int> Cells(params int[] xy) => Enumerable.Range(0, xy.Length / 2)
                .Select(i => new Vector2Int(xy[2 * i], xy[2 * i + 1])).ToList();

            // Odd row: the diagonals sit in the same and the next column.
            Assert.Equal(Cells(1, 0, 2, 0, 0, 1, 2, 1, 1, 2, 2, 2), Around(1, 1));
            // Even row: the diagonals sit in the previous and the same column.
            Assert.Equal(Cells(0, 0, 2, 0, 0, 1, 1, 1), Around(1, 0));
            // (1,2) is on the last row, so only the row above and its own row give neighbours.
            Assert.Equal(Cells(0, 1, 1, 1, 0, 2, 2, 2), Around(1, 2));
            // From even row 0 the diagonals are columns −1 and 0 of row 1, so (1,1) is not a
            // neighbour.
            Assert.False(n.map.AreNeighbors(n.N(0, 0), n.N(1, 1)));
        }

        [Fact]
        public void Parse_ReadsEveryGlyph_PadsShortRows_FirstPIsStart()
        {
            var n = new Night("#W.~LXSGFKDB?|.P|P");
            var m = n.map;
            // The widest row sets cols to 13, and the three '|'-separated rows set rows to 3.
            Assert.Equal((13, 3), (m.cols, m.rows));
            // Reads the kind of each cell on row 0, one per glyph. Lamps, vents, braziers and keys
            // all sit on Street cells.
            var kinds = "#W.~LXSGFKDB?".Select((ch, c) => m.Get(c, 0).kind).ToArray();
            Assert.Equal(new[]
            {
                CellKind.Building, CellKind.Water, CellKind.Street, CellKind.Puddle, CellKind.Street, CellKind.Street,
                CellKind.Street, CellKind.Street, CellKind.Street, CellKind.Street, CellKind.Gate, CellKind.Bridge,
                CellKind.Void,
            }, kinds);
            Assert.Equal(13, m.NodeCount);                              // 10 on row 0, 2 on row 1, 1 on row 2
            // Row 1 has only two glyphs and is padded with cells that are not walkable and have no
            // node.
            Assert.Equal((false, -1), (m.Get(12, 1).walkable, m.Get(12, 1).node));   // padding
            // Street-type cells, gates and bridges cost 1, and the puddle costs 2.
            Assert.Equal(new[] {1, 2, 1, 1, 1, 1, 1}, new[] {m.Get(2, 0), m.Get(3, 0), m.Get(4, 0), m.Get(7, 0), m.Get(8, 0), m.Get(10, 0), m.Get(11, 0)}.Select(c => c.cost));
            Assert.Equal(new[] {LampKind.Normal, LampKind.Grand, LampKind.Storm}, m.lampNodes.Select(i => m.nodes[i].lamp));
            // One bit per lamp, in the order the lamps appear in lampNodes.
            Assert.Equal(0b111UL, m.allLamps);
            Assert.Equal((n.N(7), n.N(8), n.N(9), n.N(11)), (m.ventNodes.Single(), m.brazierNodes.Single(), m.keyNodes.Single(), m.bridgeNodes.Single()));
            // lampIndex gives a node's bit in allLamps, or −1 for a node that is not a lamp.
            Assert.Equal((0, 1, 2, -1), (m.lampIndex[n.N(4)], m.lampIndex[n.N(5)], m.lampIndex[n.N(6)], m.lampIndex[n.N(2)]));
            Assert.Equal(n.N(1, 1), m.start);
            Assert.True(m.Get(0, 2).walkable);                         // a later P is plain street

            // '#' is not a node, so the '.' becomes node 0 and the start.
            Assert.Equal(0, new Night("#.L").map.start);               // no P: first walkable cell
            // Neither a building nor water yields a node, so there is no start.
            Assert.Equal(-1, new Night("#W").map.start);
        }

        [Fact]
        public void Stars_ThreeAtOptimumWithoutHints_TwoWithinSixtyPercentOfSlack()
        {
            // Arguments read as result, optimum, slack and hints. Matching the optimum without
            // hints earns 3 stars.
            Assert.Equal(3, GameRules.Stars(10, 10, 3, 0));
            Assert.Equal(2, GameRules.Stars(10, 10, 3, 1));   // a hint costs the third star
            Assert.Equal(2, GameRules.Stars(12, 10, 3, 0));   // slack 3: ceil(1.8) = 2 over
            // 3 over the optimum exceeds the allowance of 2.
            Assert.Equal(1, GameRules.Stars(13, 10, 3, 0));
            Assert.Equal(2, GameRules.Stars(11, 10, 0, 0));   // slack 0 still allows 1 over
            // 2 over exceeds the minimum allowance of 1, so only 1 star remains.
            Assert.Equal(1, GameRules.Stars(12, 10, 0, 2));
        }
    }
}
