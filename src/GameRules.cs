using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solnorel
{
    /// <summary>What a single step produced.</summary>
    [Flags]
    public enum StepEvents
    {
        None        = 0,
        Street      = 1 << 0,
        Puddle      = 1 << 1,
        Lamp        = 1 << 2,
        Grand       = 1 << 3,
        Storm       = 1 << 4,
        Vent        = 1 << 5,
        BridgeRaised = 1 << 6,
        OnBridge    = 1 << 7,
        Brazier     = 1 << 8,
        Key         = 1 << 9,
        Gate        = 1 << 10,
        /// Storm lamp reached while the flame on arrival is below its
        /// threshold: it does not light and gives no fire.
        StormFailed = 1 << 11,
    }

    /// <summary>
    /// Tunable rules shared by the whole campaign. Carried in the asset so a
    /// designer can rebalance every night without touching code.
    ///
    /// Levels that set a step cost (`stepCost`) switch to percent fire: a
    /// fixed torch of `maxFire`, gains capped at it, and the storm lamp
    /// threshold taken as a percentage of it. Levels without one keep the
    /// plain unit = step math.
    /// </summary>
    [Serializable]
    public class GameRulesConfig
    {
        /// <summary>
        /// Costs and gains below apply to levels without a step cost; ForLevel overrides street,
        /// bridge, puddle, vent and brazier values for percent levels.
        /// </summary>
        [Min(0)] public int streetCost = 1;
        [Min(0)] public int puddleCost = 2;
        [Min(0)] public int bridgeCost = 1;
        [Tooltip("Сколько огня даёт газовый колодец (один раз).")]
        public int ventGain = 4;
        [Tooltip("Цена подсказки в огне (0 — бесплатно).")]
        [Min(0)] public int hintCost = 2;
        [Min(0)] public int undosPerNight = 5;
        [Tooltip("Сколько секунд виден маршрут подсказки.")]
        public float hintSeconds = 4.2f;

        [Tooltip("Запасная величина факела, если ночь нельзя пройти.")]
        public int fallbackTorch = 12;

        [Tooltip("Сколько подсказок можно взять за одну попытку ночи (0 — без ограничения). Отмена хода подсказку не возвращает, «Заново» — возвращает.")]
        [Min(0)] public int hintsPerNight;

        [Header("Огонь в процентах (ночи с заданной стоимостью шага)")]
        [Tooltip("Полный факел, %. Выше него жаровня и колодец огонь не поднимают.")]
        [Min(1)] public int maxFire = 100;
        [Tooltip("Штормовой фонарь загорается, только если после входа (стоимость уже вычтена) осталось не меньше стольких процентов.")]
        [Range(0, 100)] public int stormThreshold = 45;
        [Tooltip("Прибавка жаровни по умолчанию, % (если у ночи не задана своя).")]
        [Min(0)] public int brazierGain = 40;

        /// <summary>Больше не используется: тройной фонарь (X) теперь обычный фонарь и огня не возвращает.</summary>
        [Tooltip("Больше не используется: тройной фонарь (X) теперь обычный фонарь и огня не возвращает.")]
        public int grandLampGain;

        /// <summary>
        /// Set only by ForLevel and never serialized, so the campaign asset itself always stays in
        /// unit mode.
        /// </summary>
        [NonSerialized] public bool percent;
        /// <summary>Highest flame the torch holds. Bigger sources stop raising it.</summary>
        public int Cap => percent ? maxFire : int.MaxValue;
        /// <summary>The storm threshold in flame units, rounded up: the value
        /// to compare against the flame on arrival at the lamp.</summary>
        public int StormFire => percent ? Mathf.CeilToInt(maxFire * stormThreshold / 100f) : stormThreshold;
        /// <summary>A copy tuned for one level: the percent math kicks in only
        /// when the level actually says what a step costs. Every copy zeroes
        /// the unused grand-lamp gain.</summary>
        public GameRulesConfig ForLevel(LevelData level)
        {
            // A shallow copy, so the campaign's shared rules are never changed by a level.
            var c = (GameRulesConfig) MemberwiseClone();
            c.grandLampGain = 0;
            if (level != null && level.Percent)
            {
                c.percent = true;
                c.streetCost = level.stepCost;
                c.bridgeCost = level.stepCost;
                // Zero in the level means "derived": stepCost 10 with no puddle cost gives puddles
                // 20 and vents 40.
                c.puddleCost = level.puddleCost > 0 ? level.puddleCost : 2 * level.stepCost;
                c.ventGain = level.ventGain > 0 ? level.ventGain : 4 * level.stepCost;
                c.brazierGain = level.brazierGain > 0 ? level.brazierGain : brazierGain;
            }
            return c;
        }
        /// <summary>The one place a flame number becomes text: percent levels
        /// get a "%" suffix, legacy levels keep the raw count.</summary>
        public string Fire(int value) => percent ? value + "%" : value.ToString();
    }

    public static class GameRules
    {
        /// <summary>True when the node's bridge has been lifted.</summary>
        public static bool IsRaised(HexMap m, GameState s, int node)
        {
            // Out-of-range nodes count as not raised; nodes that are not bridges have index -1,
            // which Has rejects.
            return node >= 0 && node < m.NodeCount && GameState.Has(s.raised, m.bridgeIndex[node]);
        }

        /// <summary>
        /// True for cells the keeper cannot walk onto. Closed gates (`D`) block
        /// passage until the keeper has collected a key (`K`); once any key is
        /// held, every closed gate is open.
        /// </summary>
        public static bool IsBlocked(HexMap m, GameState s, int node)
        {
            if (IsRaised(m, s, node)) return true;
            var n = m.nodes[node];
            // Any one key opens every gate, and keys are never spent, so gates stay open for the
            // rest of the attempt.
            return n.kind == CellKind.Gate && s.keys == 0UL;
        }

        public static bool CanStep(HexMap m, GameState s, int to)
        {
            if (to < 0 || to >= m.NodeCount) return false;
            if (!m.AreNeighbors(s.pos, to)) return false;
            if (IsBlocked(m, s, to)) return false;
            // A step is allowed when the flame exactly equals its cost, leaving zero; Evaluate
            // then reports a loss unless the step won.
            return s.flame >= m.nodes[to].cost;
        }

        /// <summary>
        /// Performs one step. Pure function: never mutates the input state.
        /// </summary>
        public static StepResult Step(HexMap m, GameRulesConfig cfg, GameState s, int to)
        {
            var result = new StepResult {ok = false, raisedBridge = -1};
            if (!CanStep(m, s, to)) return result;

            var target = m.nodes[to];
            var events = target.kind == CellKind.Puddle ? StepEvents.Puddle : StepEvents.Street;
            if (target.kind == CellKind.Gate)
                events |= StepEvents.Gate;
            // The cost is paid before any gain on the target, so the flame must cover the step on
            // its own.
            var afterPay = s.flame - target.cost;
            var flame = afterPay;
            var lit = s.lit;
            var vents = s.vents;
            var raised = s.raised;
            var braziers = s.braziers;
            var keys = s.keys;

            // The vent is applied before the brazier, and both before the storm check, so gains on
            // the lamp's own cell count toward its threshold.
            var ventIndex = m.ventIndex[to];
            if (ventIndex >= 0 && !GameState.Has(vents, ventIndex))
            {
                vents = GameState.With(vents, ventIndex);
                flame = Add(flame, cfg.ventGain, cfg.Cap);
                events |= StepEvents.Vent;
            }

            var brazierIndex = m.brazierIndex[to];
            if (brazierIndex >= 0 && !GameState.Has(braziers, brazierIndex))
            {
                braziers = GameState.With(braziers, brazierIndex);
                flame = Add(flame, cfg.brazierGain, cfg.Cap);
                events |= StepEvents.Brazier;
            }

            var keyIndex = m.keyIndex[to];
            if (keyIndex >= 0 && !GameState.Has(keys, keyIndex))
            {
                keys = GameState.With(keys, keyIndex);
                events |= StepEvents.Key;
            }

            var lampIndex = m.lampIndex[to];
            if (lampIndex >= 0 && !GameState.Has(lit, lampIndex))
            {
                // The storm lamp lights only if the flame on arrival (step
                // paid, any gain on this cell taken) holds the threshold;
                // otherwise it burns out — no fire, no stop, try elsewhere.
                if (target.lamp == LampKind.Storm && flame < cfg.StormFire)
                    events |= StepEvents.StormFailed;
                else
                {
                    lit = GameState.With(lit, lampIndex);
                    events |= StepEvents.Lamp;
                    if (target.lamp == LampKind.Grand)
                    {
                        events |= StepEvents.Grand;
                    }

                    if (target.lamp == LampKind.Storm)
                        events |= StepEvents.Storm;
                }
            }

            // The bridge being left is raised, not the one being entered, so the keeper can stand
            // on a bridge but never re-enter it.
            var bridgeFromHere = m.bridgeIndex[s.pos];
            if (bridgeFromHere >= 0 && !GameState.Has(raised, bridgeFromHere))
            {
                raised = GameState.With(raised, bridgeFromHere);
                events |= StepEvents.BridgeRaised;
                result.raisedBridge = s.pos;
            }

            if (target.kind == CellKind.Bridge) events |= StepEvents.OnBridge;

            // Net is the gain actually kept after the cap; spent counts cost minus gain, so it can
            // fall on a cell with a vent or brazier.
            var net = flame - afterPay;
            var next = new GameState
            {
                pos = to,
                flame = flame,
                lit = lit,
                vents = vents,
                raised = raised,
                braziers = braziers,
                keys = keys,
                moves = s.moves + 1,
                spent = s.spent + target.cost - net,
                trail = new List<int>(s.trail),
            };
            next.trail.Add(to);
            // Oldest entries are dropped first so at most TrailLimit cells remain.
            if (next.trail.Count > GameState.TrailLimit) next.trail.RemoveRange(0, next.trail.Count - GameState.TrailLimit);

            result.ok = true;
            result.next = next;
            result.events = events;
            result.cost = target.cost;
            result.gain = net;
            result.status = Evaluate(m, next);
            return result;
        }

        static int Add(int flame, int gain, int cap)
        {
            long total = (long) flame + gain;
            // Long addition avoids int overflow when Cap is int.MaxValue in unit mode.
            if (total <= cap) return (int) total;
            // Only the part that still fits the torch is added. Already past
            // the top, the flame stays as it is.
            return Math.Max(flame, cap);
        }

        /// <summary>
        /// Won: every lamp burns. The flame reaching zero ends the night,
        /// stepping onto the same cell that clears it still wins.
        /// </summary>
        public static GameStatus Evaluate(HexMap m, GameState s)
        {
            // A level with no lamps can never be won, only lost or left in play.
            if (m.LampCount > 0 && (s.lit & m.allLamps) == m.allLamps)
                return GameStatus.Won;
            // Winning is checked before losing, so a last step that lights the final lamp with the
            // flame at zero still wins.
            if (s.flame <= 0) return GameStatus.Lost;
            foreach (var next in m.adj[s.pos])
                if (CanStep(m, s, next)) return GameStatus.Playing;
            // The keeper has flame left, but every way forward is cut off:
            // without this branch the night would sit there forever.
            return GameStatus.Lost;
        }

        /// <summary>Fire a path spends, counting vents and braziers it
        /// collects on the way (each at most once). Gains past the cap are
        /// lost, as they are on the torch itself.</summary>
        public static int PathCost(HexMap m, GameRulesConfig cfg, GameState s, IList<int> path)
        {
            var flame = s.flame;
            var vents = s.vents;
            var braziers = s.braziers;
            foreach (var node in path)
            {
                // Steps are not checked against the flame, so the result can exceed the flame the
                // keeper actually has.
                flame -= m.nodes[node].cost;
                var vent = m.ventIndex[node];
                if (vent >= 0 && !GameState.Has(vents, vent))
                {
                    vents = GameState.With(vents, vent);
                    flame = Add(flame, cfg.ventGain, cfg.Cap);
                }

                var brazier = m.brazierIndex[node];
                if (brazier >= 0 && !GameState.Has(braziers, brazier))
                {
                    braziers = GameState.With(braziers, brazier);
                    flame = Add(flame, cfg.brazierGain, cfg.Cap);
                }
            }

            return s.flame - flame;
        }

        /// <summary>
        /// Whether an unlit storm lamp at the end of a path gets lit: the gauge
        /// after the whole path has paid must hold the threshold. `null` when
        /// the path is empty or does not end on an unlit storm lamp.
        /// </summary>
        public static bool? StormLightsAtEnd(HexMap m, GameRulesConfig cfg, GameState s, IList<int> path)
        {
            if (path == null || path.Count == 0) return null;
            var last = path[path.Count - 1];
            var lamp = m.lampIndex[last];
            if (lamp < 0 || GameState.Has(s.lit, lamp) || m.nodes[last].lamp != LampKind.Storm)
                return null;
            // The path's last cell is included in PathCost, matching Step's rule of paying and
            // gaining before the check.
            return s.flame - PathCost(m, cfg, s, path) >= cfg.StormFire;
        }

        /// <summary>
        /// Three stars: no hints taken and nothing spent above the optimum.
        /// Two stars: within 60% of the slack (at least 1) above the optimum.
        /// Otherwise one.
        /// </summary>
        public static int Stars(int spent, int optimum, int slack, int hints)
        {
            if (hints == 0 && spent <= optimum) return 3;
            // Example: slack 3 gives ceil(1.8) = 2 extra; slack 0 still allows 1. Hints never
            // block two stars.
            if (spent <= optimum + Math.Max(1, (int) Math.Ceiling(slack * 0.6))) return 2;
            return 1;
        }
    }
}
