/*
 * Builds a small night for rule checks: glyph rows become a LevelData, the default rules tuned by
 * the caller are turned into a per-level config, and that config parses the HexMap. N, Start, Step
 * and Walk then drive GameRules on that map. Walk fails the check whenever a step is refused or
 * the night has already ended.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Solnorel.Tests.Rules
{
    /// <summary>A tiny night built from glyph rows ('|' separates rows) and walked by the game's rules.</summary>
    sealed class Night
    {
        public readonly LevelData level;
        public readonly GameRulesConfig cfg;
        public readonly HexMap map;

        /// <summary>
        /// A stepCost of 0 selects unit rules, and any other value selects percent rules.
        /// </summary>
        public Night(string rows, int stepCost = 0, Action<LevelData> tuneLevel = null, Action<GameRulesConfig> tuneRules = null)
        {
            level = ScriptableObject.CreateInstance<LevelData>();
            level.stepCost = stepCost;
            level.map = new List<string>(rows.Split('|'));
            // The level is tuned before ForLevel so that level overrides such as puddleCost reach
            // the config.
            tuneLevel?.Invoke(level);
            var campaignRules = new GameRulesConfig();
            tuneRules?.Invoke(campaignRules);
            cfg = campaignRules.ForLevel(level);
            map = new HexMap(level.map, cfg);
        }

        /// <summary>
        /// Looks up the node at column c and row r. The row defaults to 0 for one-row maps.
        /// </summary>
        public int N(int c, int r = 0) => map.NodeAt(new Vector2Int(c, r));

        /// <summary>
        /// The trail starts out holding only the start node, so every later step appends to it.
        /// </summary>
        public GameState Start(int flame) => new GameState {pos = map.start, flame = flame, trail = new List<int> {map.start}};

        public StepResult Step(GameState s, int to) => GameRules.Step(map, cfg, s, to);

        /// <summary>Steps through the nodes in order, each step must be allowed; returns the last result.</summary>
        public StepResult Walk(GameState s, IEnumerable<int> nodes)
        {
            // Seeding with Playing lets the first step run. An empty list returns s itself, with
            // ok false.
            var r = new StepResult {next = s, status = GameStatus.Playing};
            foreach (var n in nodes)
            {
                // A step taken after a win or a loss fails the check.
                Assert.True(r.status == GameStatus.Playing, $"walk ended ({r.status}) before node {n}");
                var before = r.next;
                r = Step(before, n);
                Assert.True(r.ok, $"step to node {n} refused (flame {before.flame})");
            }
            return r;
        }

        /// <summary>
        /// The cast picks the IEnumerable overload instead of calling this one again.
        /// </summary>
        public StepResult Walk(GameState s, params int[] nodes) => Walk(s, (IEnumerable<int>) nodes);
    }
}
