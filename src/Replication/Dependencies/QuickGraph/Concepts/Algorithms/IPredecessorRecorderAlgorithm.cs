/*
 * Algorithm contract whose implementations take an IPredecessorRecorderVisitor and hook its
 * handler methods into their own vertex and edge events.
 */
using Server.Services.Replication.Dependencies.QuickGraph.Concepts.Visitors;

namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts.Algorithms
{
    /// <summary>
    /// Predecessor recorder algorithm
    /// </summary>
    public interface IPredecessorRecorderAlgorithm : IAlgorithm
    {
        void RegisterPredecessorRecorderHandlers(IPredecessorRecorderVisitor vis);
    }
}
