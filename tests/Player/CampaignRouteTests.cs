/*
 * Loads each campaign asset, solves every level for its optimal route, replays that route from a
 * fresh state through the game's step rules, and asserts that the game evaluates the result as
 * won.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Solnorel.Tests.Player
{
    public class CampaignRouteTests
    {
        [Theory] // Every night of the three campaigns: the solver's route from the start, walked by the rules, wins.
        [InlineData("Campaigns/Nights", 8), InlineData("Campaigns/Tutorial", 2), InlineData("Campaigns/Classic", 8)]
        public void EveryNight_HasAWinningRoute(string path, int nights)
        {
            var campaign = Resources.Load<Campaign>(path);
            Assert.Equal(nights, campaign.Count);
            foreach (var level in campaign.levels)
            {
                var cfg = campaign.rules.ForLevel(level);
                var map = new HexMap(level.map, cfg);
                var best = Solver.SolveOptimal(map, cfg, map.start, 0, 0, 0);
                Assert.True(best.found, level.id);
                // In percent mode the walk starts at full fire; otherwise it starts with the
                // solver's required amount plus the level's slack, e.g. required 7 and slack 2
                // give 9.
                var s = new GameState {pos = map.start, flame = cfg.percent ? cfg.maxFire : best.required + level.slack, trail = new List<int> {map.start}};
                // Path entries equal to the current position, such as the start, are skipped so
                // only real moves reach Step.
                foreach (var to in best.path)
                    if (to != s.pos) s = GameRules.Step(map, cfg, s, to).next;
                Assert.True(GameRules.Evaluate(map, s) == GameStatus.Won, level.id);
            }
        }
    }
}
