using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Solnorel.Tests.Rules
{
    public class SolverTests
    {
        static RouteResult Optimal(Night n) => Solver.SolveOptimal(n.map, n.cfg, n.map.start, 0, 0, 0);

        /// <summary>The route the solver gives must be walkable by the rules from the start with
        /// the fire it says is required, and must win.</summary>
        static void AssertWinsWithRequired(Night n, RouteResult r)
        {
            Assert.True(r.found);
            var end = n.Walk(n.Start(r.required), r.path);
            Assert.Equal(GameStatus.Won, end.status);
        }

        [Fact]
        public void UnitOptimum_TakesCheapestLegalRoute_PuddleDetourVentAndOneWayBridge()
        {
            // Two puddles (2+2+1) lose to the longer street detour along the lower row (4).
            var detour = new Night("P~~L|...");
            var r = Optimal(detour);
            Assert.Equal((4, 4), (r.cost, r.required));
            Assert.Equal(new List<int> {detour.N(0, 1), detour.N(1, 1), detour.N(2, 1), detour.N(3)}, r.path);
            AssertWinsWithRequired(detour, r);

            // The vent behind the start pays for the whole walk.
            var vent = new Night("GP.L");
            r = Optimal(vent);
            Assert.Equal((0, vent.N(0)), (r.cost, r.path[0]));
            AssertWinsWithRequired(vent, r);
            // Without a rules config the default rules give the same route.
            Assert.Equal(r.path, Solver.SolveOptimal(vent.map, null, vent.map.start, 0, 0, 0).path);

            // Crossing the bridge first is cheaper (7) but strands the keeper: the bridge is crossed last.
            var bridge = new Night("LBP..L");
            r = Optimal(bridge);
            Assert.Equal((8, bridge.N(0)), (r.cost, r.path.Last()));
            AssertWinsWithRequired(bridge, r);
        }

        [Fact]
        public void PercentOptimum_KeepsMostFire_FromFullTorch()
        {
            var n = new Night("P.~L", stepCost: 10);
            var r = Optimal(n);
            Assert.Equal((40, 40, 3), (r.cost, r.required, r.path.Count));

            // From a full torch the vent's gain is capped away: going straight (20) beats the detour (30),
            // unlike in unit rules.
            var vent = new Night("GP.L", stepCost: 10);
            r = Optimal(vent);
            Assert.Equal(20, r.cost);
            Assert.Equal(new List<int> {vent.N(2), vent.N(3)}, r.path);
            var end = vent.Walk(vent.Start(100), r.path);
            Assert.Equal((GameStatus.Won, 80), (end.status, end.next.flame));

            var gate = new Night("KP.DL", stepCost: 10);
            Assert.Equal(50, Optimal(gate).cost);

            var walled = Optimal(new Night("P#L", stepCost: 10));
            Assert.False(walled.found);
            Assert.Empty(walled.path);
        }

        [Fact]
        public void PercentSolveFrom_DetoursToBrazierSoStormLampLights()
        {
            // From 60 the storm lamp three steps away would get 30 < 45; the brazier behind lifts it.
            var n = new Night("F.P..S", stepCost: 10, tuneLevel: l => l.brazierGain = 60);
            var r = Solver.SolveFrom(n.map, n.cfg, n.Start(60));
            Assert.True(r.found);
            Assert.Equal((10, 7, n.N(0)), (r.cost, r.path.Count, r.path[1]));
            var end = n.Walk(n.Start(60), r.path);
            Assert.Equal((GameStatus.Won, 50), (end.status, end.next.flame));

            Assert.False(Solver.SolveFrom(n.map, n.cfg, n.Start(40)).found);
        }

        [Fact]
        public void ShortestWalk_CheapestThenFewestSteps_AroundClosedGatesAndRaisedBridges()
        {
            // Puddle then lamp (3, two steps) ties the street detour (3, three steps): fewer steps win.
            var tie = new Night("P~L|..");
            var s = tie.Start(10);
            Assert.Equal(new List<int> {tie.N(1), tie.N(2)}, Solver.ShortestWalk(tie.map, s, tie.N(0), tie.N(2)));
            Assert.Null(Solver.ShortestWalk(tie.map, s, tie.N(0), tie.N(0)));

            var gate = new Night("PD.|..");
            var around = new List<int> {gate.N(0, 1), gate.N(1, 1), gate.N(2)};
            Assert.Equal(around, Solver.ShortestWalk(gate.map, gate.Start(10), gate.N(0), gate.N(2)));
            var keyed = gate.Start(10);
            keyed.keys = 1;
            Assert.Equal(new List<int> {gate.N(1), gate.N(2)}, Solver.ShortestWalk(gate.map, keyed, gate.N(0), gate.N(2)));

            var bridge = new Night("PB.|..");
            var raised = bridge.Start(10);
            raised.raised = 1;
            Assert.Equal(3, Solver.ShortestWalk(bridge.map, raised, bridge.N(0), bridge.N(2)).Count);
            Assert.Null(Solver.ShortestWalk(new Night("PW.").map, s, 0, 1));
        }
    }
}
