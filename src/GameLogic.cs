/*
 * Shared game enums for cell and lamp kinds, screens and statuses, plus plain structs that carry
 * what happened on one step, the outcome of attempting a step, and the outcome of a route search.
 */
using System.Collections.Generic;

namespace Solnorel
{
    public enum CellKind
    {
        Void, Street, Puddle, Building, Water, Bridge, Gate
    }

    public enum LampKind { None, Normal, Grand, Storm }

    public enum GameScreen { Journal, Play }

    public enum GameStatus { Playing, Won, Lost }

    public enum FloaterTone { Gas, Cool }

    /// <summary>Что произошло на одном ходе.</summary>
    public struct StepInfo
    {
        public int from;
        public int to;
        public StepEvents events;
        public int raisedBridge;
        public int gain;
    }

    public struct StepResult
    {
        public bool ok;
        public GameState next;
        public StepEvents events;
        public GameStatus status;
        public int raisedBridge;
        public int cost;
        public int gain;
    }

    public struct RouteResult
    {
        public bool found;
        public int cost;
        public int required;
        /// <summary>
        /// A list is a reference type, so copying a RouteResult shares the same path list.
        /// </summary>
        public List<int> path;
    }
}
