/*
 * Searches the hex map for routes. SolveOptimal explores states made of a node plus lit, vent and
 * raised bitmasks with a queue-based label-correcting search, finds the cheapest state with every
 * lamp lit, then replays the path to get the peak running cost. SolveFrom serves percent rules: it
 * applies real GameRules steps, keeps the most flame left (fewest moves on ties) per state, and
 * records wins without expanding them. ShortestWalk is a node-only Dijkstra, ordered by cell cost
 * and then step count, used for click and hover paths.
 */
using System;
using System.Collections.Generic;

namespace Solnorel
{
    /// <summary>Поиск маршрутов по карте: оптимальный обход фонарей и кратчайший путь к клетке.</summary>
    public static class Solver
    {
        /// <summary>
        /// Limits dequeued states in both state searches; when reached, the answer comes from what
        /// was explored so far.
        /// </summary>
        const int MaxIterations = 4000000;

        /// <summary>
        /// Two keys are equal only when the node and all three masks match, so the same cell with
        /// different lamps lit is a separate search state.
        /// </summary>
        readonly struct Key : IEquatable<Key>
        {
            public readonly int node;
            public readonly ulong lit;
            public readonly ulong vents;
            public readonly ulong raised;

            public Key(int node, ulong lit, ulong vents, ulong raised)
            {
                this.node = node; this.lit = lit; this.vents = vents; this.raised = raised;
            }

            public bool Equals(Key o)
                => node == o.node && lit == o.lit && vents == o.vents && raised == o.raised;

            public override bool Equals(object obj) => obj is Key k && Equals(k);

            public override int GetHashCode()
                => HashCode.Combine(node, lit, vents, raised);
        }

        /// <summary>
        /// Маршрут с минимальным расходом огня, зажигающий все фонари. Возвращает расход,
        /// нужный запас огня (пик расхода по пути) и сам путь.
        /// </summary>
        public static RouteResult SolveOptimal(
            HexMap m, GameRulesConfig cfg, int from, ulong litMask, ulong ventMask, ulong raisedMask)
        {
            // Процентные правила: решение — в SolveFrom, старт с полным огнём.
            if (cfg != null && cfg.percent)
                return SolveFrom(m, cfg, new GameState
                {
                    pos = from, flame = cfg.maxFire,
                    lit = litMask, vents = ventMask, raised = raisedMask,
                });

            // Without a rules config the default rules give the vent gain.
            cfg ??= new GameRulesConfig();
            var none = new RouteResult { found = false, path = new List<int>() };
            // An out-of-range start gives no route.
            if (from < 0 || from >= m.NodeCount) return none;

            ulong allLamps = m.allLamps;
            // If every lamp is already lit, the route is empty with zero cost.
            if (m.LampCount > 0 && (litMask & allLamps) == allLamps)
                return new RouteResult { found = true, cost = 0, required = 0, path = new List<int>() };

            var start = new Key(from, litMask, ventMask, raisedMask);

            // Best known cost per state. Vent gains subtract, so costs can drop below zero.
            var gCost = new Dictionary<Key, int> { [start] = 0 };
            var prev = new Dictionary<Key, Key>();

            var queue = new Queue<Key>();
            // Tracks what is waiting in the queue. A state that improves after it was dequeued is
            // queued again, which lets negative vent gains propagate.
            var inQueue = new HashSet<Key> { start };
            queue.Enqueue(start);

            int iterations = 0;
            while (queue.Count > 0 && iterations++ < MaxIterations)
            {
                Key cur = queue.Dequeue();
                inQueue.Remove(cur);
                int curCost = gCost[cur];

                ulong curRaised = cur.raised;
                // Standing on a bridge cell marks it raised before expanding, so once the path
                // leaves it that bridge is skipped by the check below.
                int here = m.bridgeIndex[cur.node];
                if (here >= 0) curRaised = GameState.With(curRaised, here);

                foreach (int nb in m.adj[cur.node])
                {
                    int bi = m.bridgeIndex[nb];
                    if (bi >= 0 && GameState.Has(curRaised, bi)) continue;

                    HexCell cell = m.nodes[nb];
                    int gain = 0;

                    ulong newLit = cur.lit;
                    int li = m.lampIndex[nb];
                    // A lamp is lit on entering its cell.
                    if (li >= 0 && !GameState.Has(newLit, li)) newLit = GameState.With(newLit, li);

                    ulong newVents = cur.vents;
                    int vi = m.ventIndex[nb];
                    // A vent pays cfg.ventGain only on its first visit along this state's history.
                    if (vi >= 0 && !GameState.Has(newVents, vi))
                    {
                        newVents = GameState.With(newVents, vi);
                        gain += cfg.ventGain;
                    }

                    // Entering costs the cell cost minus any new gain; curCost 5, cost 3 and gain
                    // 4 give 4.
                    int relax = curCost + cell.cost - gain;
                    Key nk = new Key(nb, newLit, newVents, curRaised);
                    // Stored only when the state is new or strictly cheaper; prev then records the
                    // parent for rebuilding the path.
                    if (!gCost.TryGetValue(nk, out int existing) || relax < existing)
                    {
                        gCost[nk] = relax;
                        prev[nk] = cur;
                        if (inQueue.Add(nk)) queue.Enqueue(nk);
                    }
                }
            }

            bool found = false;
            Key best = start;
            int bestCost = int.MaxValue;
            // Picks the cheapest state with every lamp lit; for equal costs the one enumerated
            // first is kept.
            foreach (var kv in gCost)
            {
                if ((kv.Key.lit & allLamps) != allLamps) continue;
                if (kv.Value >= bestCost) continue;
                bestCost = kv.Value; best = kv.Key; found = true;
            }
            if (!found) return none;

            var revKeys = new List<Key>();
            Key walk = best;
            int guard = 0;
            // Walks parent links back to the start, bounded by guard.
            while (!walk.Equals(start) && guard++ < 100000)
            {
                revKeys.Add(walk);
                if (!prev.TryGetValue(walk, out walk)) break;
            }
            revKeys.Reverse();

            var path = new List<int>(revKeys.Count);
            // Replays the route tracking running spend. peak starts at 1, so required is never
            // below 1. Cell costs 2, 3, then a vent cell of cost 1 with gain 4, give spend 2, 5, 2
            // and peak 5.
            int flame = 0, peak = 1;
            ulong lit = litMask, vents = ventMask;
            foreach (var st in revKeys)
            {
                HexCell c = m.nodes[st.node];
                path.Add(st.node);
                int ventGain = 0;
                int li = m.lampIndex[st.node];
                if (li >= 0 && !GameState.Has(lit, li)) lit = GameState.With(lit, li);
                int vi = m.ventIndex[st.node];
                if (vi >= 0 && !GameState.Has(vents, vi))
                {
                    vents = GameState.With(vents, vi);
                    ventGain += cfg.ventGain;
                }
                flame += c.cost - ventGain;
                if (flame > peak) peak = flame;
            }

            return new RouteResult
            {
                found = true,
                cost = Math.Max(0, bestCost),
                required = peak,
                path = path,
            };
        }

        // ============ Поиск для процентных правил ============

        readonly struct PKey : IEquatable<PKey>
        {
            public readonly int node;
            /// <summary>
            /// Adds brazier and key masks to the node and masks, matching the GameState fields that
            /// steps change under percent rules.
            /// </summary>
            public readonly ulong lit, vents, braziers, raised, keys;

            public PKey(int node, ulong lit, ulong vents, ulong braziers, ulong raised, ulong keys)
            {
                this.node = node; this.lit = lit; this.vents = vents;
                this.braziers = braziers; this.raised = raised; this.keys = keys;
            }

            public bool Equals(PKey o) => node == o.node && lit == o.lit && vents == o.vents
                && braziers == o.braziers && raised == o.raised && keys == o.keys;
            public override bool Equals(object obj) => obj is PKey k && Equals(k);
            public override int GetHashCode()
                => HashCode.Combine(node, lit, vents, braziers, raised, keys);
        }

        /// <summary>
        /// Точный поиск для процентных правил: максимум ОСТАВШЕГОСЯ огня к победе (и среди
        /// равных — минимум ходов). Шаги проверяются самими правилами игры.
        /// </summary>
        public static RouteResult SolveFrom(HexMap m, GameRulesConfig cfg, GameState start)
        {
            var none = new RouteResult { found = false, path = new List<int>() };
            // A null or out-of-range start gives no route.
            if (start == null || start.pos < 0 || start.pos >= m.NodeCount) return none;
            ulong allLamps = m.allLamps;
            if (m.LampCount > 0 && (start.lit & allLamps) == allLamps)
                return new RouteResult { found = true, cost = 0, required = 0, path = new List<int>() };

            var startKey = new PKey(start.pos, start.lit, start.vents, start.braziers,
                start.raised, start.keys);
            // Per state: flame left and the number of moves used to reach it.
            var best = new Dictionary<PKey, (int flame, int moves)>
                { [startKey] = (start.flame, 0) };
            var prev = new Dictionary<PKey, PKey>();

            var queue = new Queue<PKey>();
            var inQueue = new HashSet<PKey> { startKey };
            queue.Enqueue(startKey);

            // A single GameState is refilled from each dequeued key and passed to the rules.
            var probe = new GameState();
            PKey bestKey = startKey;
            int bestFlame = int.MinValue, bestMoves = int.MaxValue;
            bool found = false;
            int iterations = 0;

            while (queue.Count > 0 && iterations++ < MaxIterations)
            {
                PKey cur = queue.Dequeue();
                inQueue.Remove(cur);
                (int flame, int moves) = best[cur];

                probe.pos = cur.node; probe.flame = flame; probe.lit = cur.lit;
                probe.vents = cur.vents; probe.braziers = cur.braziers;
                probe.raised = cur.raised; probe.keys = cur.keys; probe.moves = moves;

                foreach (int nb in m.adj[cur.node])
                {
                    // Moves are tested with the same CanStep and Step the game uses, so locks,
                    // keys and braziers follow game behaviour.
                    if (!GameRules.CanStep(m, probe, nb)) continue;
                    StepResult r = GameRules.Step(m, cfg, probe, nb);
                    if (!r.ok) continue;
                    GameState ns = r.next;
                    bool won = r.status == GameStatus.Won;
                    // A branch where the flame goes out is dropped unless that step wins.
                    if (ns.flame <= 0 && !won) continue;     // потух — ветвь мертва

                    var nk = new PKey(nb, ns.lit, ns.vents, ns.braziers, ns.raised, ns.keys);
                    // Skips the new state unless it keeps more flame, or equal flame in fewer
                    // moves.
                    if (best.TryGetValue(nk, out var b) &&
                        (ns.flame < b.flame || (ns.flame == b.flame && moves + 1 >= b.moves)))
                        continue;

                    best[nk] = (ns.flame, moves + 1);
                    prev[nk] = cur;
                    // Won states update the best answer but are not queued; the search never
                    // continues past a win.
                    if (won)
                    {
                        if (ns.flame > bestFlame ||
                            (ns.flame == bestFlame && moves + 1 < bestMoves))
                        {
                            bestFlame = ns.flame; bestMoves = moves + 1; bestKey = nk; found = true;
                        }
                    }
                    else if (inQueue.Add(nk))
                        queue.Enqueue(nk);
                }
            }

            // No winning state reached within the limit means no route.
            if (!found) return none;

            var rev = new List<int>();
            PKey w = bestKey;
            int guard = 0;
            while (!w.Equals(startKey) && guard++ < 100000)
            {
                rev.Add(w.node);
                if (!prev.TryGetValue(w, out w)) break;
            }
            rev.Reverse();

            // Cost is the flame actually used: starting at 100 and winning with 62 left gives cost
            // 38 and required 38; when nothing is spent, required is still 1.
            int spent = start.flame - bestFlame;
            return new RouteResult
            {
                found = true,
                cost = spent,                         // тратить придётся ровно столько
                required = Math.Max(1, spent),
                path = rev,
            };
        }

        /// <summary>Самый дешёвый (а среди равных — самый короткий) путь между двумя клетками.</summary>
        public static List<int> ShortestWalk(HexMap m, GameState s, int from, int to)
        {
            int n = m.NodeCount;
            // Returns null for an out-of-range cell or when from equals to.
            if (from < 0 || to < 0 || from >= n || to >= n || from == to) return null;

            // gCost sums entered cell costs, dist counts steps and breaks ties; prev holds parents
            // for the rebuild.
            int[] gCost = new int[n], dist = new int[n], prev = new int[n];
            bool[] done = new bool[n];
            for (int i = 0; i < n; i++) { gCost[i] = int.MaxValue; dist[i] = int.MaxValue; prev[i] = -1; }
            gCost[from] = 0;
            dist[from] = 0;

            // Each round picks the cheapest unsettled node by linear scan, so the search takes
            // quadratic time in the node count.
            for (int iter = 0; iter < n; iter++)
            {
                int cur = -1;
                for (int i = 0; i < n; i++)
                    if (!done[i] && gCost[i] != int.MaxValue &&
                        (cur < 0 || gCost[i] < gCost[cur] || (gCost[i] == gCost[cur] && dist[i] < dist[cur])))
                        cur = i;
                if (cur < 0) break;
                done[cur] = true;
                // Stops once the target is settled; its cost is then final.
                if (cur == to) break;

                foreach (int nb in m.adj[cur])
                {
                    // Blocked cells, judged against the given state, and the start cell are never
                    // entered.
                    if (GameRules.IsBlocked(m, s, nb) || nb == from) continue;
                    // Cost is paid on entering a cell. Reaching a cost-2 cell from a node at cost
                    // 3 gives 5 over one more step.
                    int g = gCost[cur] + m.nodes[nb].cost;
                    int len = dist[cur] + 1;
                    if (g < gCost[nb] || (g == gCost[nb] && len < dist[nb]))
                    {
                        gCost[nb] = g;
                        dist[nb] = len;
                        prev[nb] = cur;
                    }
                }
            }

            // An unreachable target gives null.
            if (gCost[to] == int.MaxValue) return null;

            var rev = new List<int>();
            int walk = to, guard = 0;
            // The rebuilt path excludes the start cell and ends at `to`.
            while (walk != -1 && walk != from && guard++ < n + 2)
            {
                rev.Add(walk);
                walk = prev[walk];
            }
            rev.Reverse();
            return rev.Count > 0 ? rev : null;
        }
    }
}
