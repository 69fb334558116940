/*
 * Algorithm contract whose implementations take an IDistanceRecorderVisitor and hook its handlers
 * into their own vertex and edge events.
 */
using Server.Services.Replication.Dependencies.QuickGraph.Concepts.Visitors;

namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts.Algorithms
{
    /// <summary>
    /// Distance recorder algorithm
    /// </summary>
    public interface IDistanceRecorderAlgorithm : IAlgorithm
    {
        void RegisterDistanceRecorderHandlers(IDistanceRecorderVisitor vis);
    }
}
