/*
 * Algorithm contract whose implementations take an ITreeEdgeBuilderVisitor and hook its tree-edge
 * handler into their own edge events.
 */
using Server.Services.Replication.Dependencies.QuickGraph.Concepts.Visitors;

namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts.Algorithms
{
    /// <summary>
    /// Tree edge builder algorithm
    /// </summary>
    public interface ITreeEdgeBuilderAlgorithm : IAlgorithm
    {
        void RegisterTreeEdgeBuilderHandlers(ITreeEdgeBuilderVisitor vis);
    }
}
