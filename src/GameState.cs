using System;
using System.Collections.Generic;

namespace Solnorel
{
    /// <summary>
    /// Immutable-by-convention snapshot of a night in progress. Bitmasks index
    /// into the lists built by <see cref="HexMap"/>, so a level may hold at most
    /// 63 lamps, 63 vents and 63 raisable bridges each.
    /// </summary>
    [Serializable]
    public sealed class GameState
    {
        /// <summary>
        /// Node index into HexMap.nodes, not a grid coordinate.
        /// </summary>
        public int pos;
        public int flame;
        public ulong lit;
        public ulong vents;
        public ulong raised;
        public ulong braziers;
        /// <summary>Bitmask of collected keys (capped to 64).</summary>
        public ulong keys;
        public int moves;
        public int spent;

        /// <summary>Recent route only, capped at <see cref="TrailLimit"/> cells.</summary>
        public List<int> trail = new List<int>();
        /// <summary>
        /// Trail cap used by Step: older cells are dropped once this count is passed.
        /// </summary>
        public const int TrailLimit = 45;

        public GameState Clone()
        {
            return new GameState
            {
                pos = pos,
                flame = flame,
                lit = lit,
                vents = vents,
                raised = raised,
                braziers = braziers,
                keys = keys,
                moves = moves,
                spent = spent,
                trail = new List<int>(trail),
            };
        }

        /// <summary>
        /// Out-of-range indices read as unset and are ignored on write, so index -1 (none) is
        /// always safe to pass.
        /// </summary>
        public static bool Has(ulong mask, int index) => index >= 0 && index < 64 && (mask & (1UL << index)) != 0;
        public static ulong With(ulong mask, int index) => index < 0 || index >= 64 ? mask : mask | (1UL << index);

        public int LitCount => PopCount(lit);
        public bool HasKey => keys != 0;

        public static int PopCount(ulong v)
        {
            var n = 0;
            while (v != 0)
            {
                // Clears the lowest set bit per pass, so the loop runs once per set bit.
                v &= v - 1;
                n++;
            }

            return n;
        }
    }
}
