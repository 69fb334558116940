/*
 * Edge list graph that can also remove the edges matching an IEdgePredicate, in one call.
 */
using Server.Services.Replication.Dependencies.QuickGraph.Concepts.Predicates;
using Server.Services.Replication.Dependencies.QuickGraph.Concepts.Traversals;

namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts.Modifications
{
    public interface IMutableEdgeListGraph : IEdgeListGraph
    {
        void RemoveEdgeIf(IEdgePredicate pred);
    }
}
