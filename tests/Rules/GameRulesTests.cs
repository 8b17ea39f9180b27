/*
 * Checks GameRules stepping through the Night harness: each test parses a small glyph map, starts
 * with a given flame and steps node by node, asserting flame, event flags, status, cost and gain.
 * With stepCost 0 the unit rules apply, with costs in whole units and no fire cap. With a non-zero
 * stepCost the percent rules apply, with costs scaled by stepCost and fire capped at maxFire.
 * Preview helpers such as PathCost and StormLightsAtEnd are checked against the same walks.
 */
using System.Collections.Generic;
using Xunit;

namespace Solnorel.Tests.Rules
{
    public class GameRulesTests
    {
        [Fact]
        public void Step_PaysCellCost_StreetPuddleBridge_InUnitAndPercentRules()
        {
            var u = new Night("P.~B");
            var s = u.Start(10);
            // Flame 10 pays 1 for the street and leaves 9.
            var r = u.Step(s, u.N(1));
            Assert.Equal((true, 9, StepEvents.Street, 1), (r.ok, r.next.flame, r.events, r.cost));
            // The puddle costs 2, so flame drops from 9 to 7.
            r = u.Step(r.next, u.N(2));
            Assert.Equal((7, StepEvents.Puddle), (r.next.flame, r.events));
            // The bridge costs 1 like a street, so flame drops to 6, and the step reports both the
            // Street and OnBridge flags.
            r = u.Step(r.next, u.N(3));
            Assert.Equal((6, StepEvents.Street | StepEvents.OnBridge), (r.next.flame, r.events));
            // spent is the sum of costs paid, 1 + 2 + 1 = 4, over 3 moves.
            Assert.Equal((3, 4, u.N(3)), (r.next.moves, r.next.spent, r.next.pos));
            Assert.Equal(new List<int> {u.N(0), u.N(1), u.N(2), u.N(3)}, r.next.trail);
            // Step is pure: the state it started from is untouched.
            Assert.Equal((u.N(0), 10, 0, 1), (s.pos, s.flame, s.moves, s.trail.Count));

            // Percent: a step costs stepCost, a puddle twice that unless the level sets its own.
            var p = new Night("P.~", stepCost: 10);
            // 100 − 10 for the street − 20 for the puddle = 70.
            Assert.Equal(70, p.Walk(p.Start(100), p.N(1), p.N(2)).next.flame);
            var own = new Night("P~", stepCost: 10, tuneLevel: l => l.puddleCost = 35);
            // The level's puddleCost of 35 replaces the default of twice stepCost, so 100 − 35 =
            // 65.
            Assert.Equal(65, own.Step(own.Start(100), own.N(1)).next.flame);
        }

        [Fact]
        public void Step_RefusesNonNeighbourAndUnaffordable_AllowsSpendingToZero()
        {
            // With flame 3, the street takes it to 2 and the puddle to 0, and the lamp at node 3
            // is never reached.
            var n = new Night("P.~L");
            var s = n.Start(3);
            Assert.False(n.Step(s, n.N(2)).ok);          // not a neighbour
            Assert.False(n.Step(s, -1).ok);
            var r = n.Step(s, n.N(1));
            // Flame 1 cannot pay the puddle's cost of 2, so CanStep refuses the move.
            Assert.False(GameRules.CanStep(n.map, new GameState {pos = n.N(1), flame = 1}, n.N(2)));
            r = n.Step(r.next, n.N(2));                  // flame 2 pays the puddle exactly
            Assert.True(r.ok);
            // The step that empties the torch is allowed, but zero flame with a lamp still unlit
            // is Lost.
            Assert.Equal((0, GameStatus.Lost), (r.next.flame, r.status));
        }

        [Fact]
        public void Status_WonWhenEveryLampLit_EvenAtZeroFire()
        {
            // L is a normal lamp and X a grand lamp, and both must be lit to win.
            var n = new Night("PL.X");
            var r = n.Step(n.Start(4), n.N(1));
            // Lighting the normal lamp alone leaves the night Playing while the grand lamp is
            // unlit.
            Assert.Equal((StepEvents.Street | StepEvents.Lamp, GameStatus.Playing), (r.events, r.status));
            r = n.Walk(r.next, n.N(2), n.N(3));
            // From flame 3, two steps of 1 each leave 1 on arrival at the grand lamp, and lamps
            // add no fire, so gain is 0.
            Assert.Equal((StepEvents.Street | StepEvents.Lamp | StepEvents.Grand, GameStatus.Won, 1, 0),
                (r.events, r.status, r.next.flame, r.gain));

            // Three steps from flame 3 end at 0, yet the result is Won because every lamp is lit.
            Assert.Equal(GameStatus.Won, n.Walk(n.Start(3), n.N(1), n.N(2), n.N(3)).status);
            // A map without lamps is never won.
            var empty = new Night("P.");
            // With no lamps there is nothing to light, so Evaluate stays Playing.
            Assert.Equal(GameStatus.Playing, GameRules.Evaluate(empty.map, empty.Start(5)));
        }

        [Fact]
        public void VentAndBrazier_GiveFireOnce_CappedAtMaxFire()
        {
            var n = new Night("PGF", stepCost: 10);
            var r = n.Step(n.Start(50), n.N(1));
            // 50 − 10 + 40 = 80; spent goes negative, 10 − 40 = −30, because gains count against
            // spending.
            Assert.Equal((80, 40, -30, StepEvents.Street | StepEvents.Vent), (r.next.flame, r.gain, r.next.spent, r.events));
            r = n.Step(r.next, n.N(2));
            // 80 − 10 = 70, and the brazier's gain is reported as 30, the amount that reaches the
            // cap of 100.
            Assert.Equal((100, 30, StepEvents.Street | StepEvents.Brazier), (r.next.flame, r.gain, r.events));
            r = n.Walk(r.next, n.N(1), n.N(2));          // both already used
            // Both sources are spent, so the two steps only cost 10 each: 100 − 20 = 80.
            Assert.Equal((80, 0, StepEvents.Street), (r.next.flame, r.gain, r.events));
            // The path preview counts the same gains and the same cap.
            Assert.Equal(-40, GameRules.PathCost(n.map, n.cfg, n.Start(50), new[] {n.N(1), n.N(2), n.N(1)}));

            // Unit rules have no cap, whatever maxFire says.
            var u = new Night("PG", tuneRules: c => c.maxFire = 5);
            // 10 − 1 + the vent's gain = 13, which is above maxFire 5 because unit rules apply no
            // cap.
            Assert.Equal(13, u.Step(u.Start(10), u.N(1)).next.flame);
        }

        [Fact]
        public void StormLamp_LightsOnlyWithThresholdLeft_UnitsOrPercentRoundedUp()
        {
            // Unit rules: the storm lamp lights only if at least 3 flame is left after paying the
            // step onto it.
            var u = new Night("P.S", tuneRules: c => c.stormThreshold = 3);
            // 5 − 1 − 1 = 3 on arrival, which meets the threshold.
            var lit = u.Walk(u.Start(5), u.N(1), u.N(2));
            Assert.Equal((StepEvents.Street | StepEvents.Lamp | StepEvents.Storm, GameStatus.Won), (lit.events, lit.status));
            var failed = u.Walk(u.Start(4), u.N(1), u.N(2));
            // 4 − 2 = 2 is below 3, so the lamp stays unlit (lit mask 0) and the flame is still
            // spent.
            Assert.Equal((StepEvents.Street | StepEvents.StormFailed, GameStatus.Playing, 0UL, 2),
                (failed.events, failed.status, failed.next.lit, failed.next.flame));
            Assert.True(GameRules.StormLightsAtEnd(u.map, u.cfg, u.Start(5), new[] {u.N(1), u.N(2)}));
            Assert.False(GameRules.StormLightsAtEnd(u.map, u.cfg, u.Start(4), new[] {u.N(1), u.N(2)}));

            // 45% of 30 is 13.5: the lamp needs 14 on arrival.
            var p = new Night("P.S", stepCost: 10, tuneRules: c => c.maxFire = 30);
            // 34 − 10 − 10 = 14 on arrival, which meets the rounded-up threshold of 14.
            Assert.Equal(GameStatus.Won, p.Walk(p.Start(34), p.N(1), p.N(2)).status);
            // 33 − 20 = 13 falls short by one.
            Assert.Equal(StepEvents.Street | StepEvents.StormFailed, p.Walk(p.Start(33), p.N(1), p.N(2)).events);
        }

        [Fact]
        public void Bridge_RisesBehindKeeper_ThenImpassable_StuckKeeperLoses()
        {
            var n = new Night("LPB.");
            var on = n.Step(n.Start(10), n.N(2));
            // Standing on the bridge does not raise it, so raisedBridge is −1.
            Assert.Equal((-1, false), (on.raisedBridge, GameRules.IsRaised(n.map, on.next, n.N(2))));
            var off = n.Step(on.next, n.N(3));
            // Leaving the bridge raises it behind the keeper and reports its node in raisedBridge.
            Assert.True(off.events.HasFlag(StepEvents.BridgeRaised));
            Assert.Equal(n.N(2), off.raisedBridge);
            Assert.True(GameRules.IsBlocked(n.map, off.next, n.N(2)));
            Assert.False(n.Step(off.next, n.N(2)).ok);
            // Fire left, a lamp unlit, but no way back: the night is lost.
            Assert.Equal((GameStatus.Lost, 8), (off.status, off.next.flame));
        }

        [Fact]
        public void Key_OpensEveryGate_AndIsNeverSpent()
        {
            // The key is at node 0, behind the start, and the gates are at nodes 3 and 5.
            var n = new Night("KP.D.DL");
            var s = n.Walk(n.Start(20), n.N(2)).next;
            // Without the key the gate at node 3 refuses entry.
            Assert.False(n.Step(s, n.N(3)).ok);
            var key = n.Walk(n.Start(20), n.N(0));
            Assert.Equal((StepEvents.Street | StepEvents.Key, true), (key.events, key.next.HasKey));
            // Going back through the start, the key-holder enters the first gate.
            var gate = n.Walk(key.next, n.N(1), n.N(2), n.N(3));
            Assert.Equal(StepEvents.Street | StepEvents.Gate, gate.events);
            // The same key still opens the second gate, and the walk ends on the lamp.
            Assert.Equal(GameStatus.Won, n.Walk(gate.next, n.N(4), n.N(5), n.N(6)).status);
        }
    }
}
