/*
 * Combines the mutable incidence graph with the bidirectional graph. It adds removal of a vertex's
 * in-edges that match an IEdgePredicate.
 */
using Server.Services.Replication.Dependencies.QuickGraph.Concepts.Predicates;
using Server.Services.Replication.Dependencies.QuickGraph.Concepts.Traversals;

namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts.Modifications
{
    public interface IMutableBidirectionalGraph :
        IMutableIncidenceGraph,
        IBidirectionalGraph
    {
        void RemoveInEdgeIf(IVertex u, IEdgePredicate pred);
    }
}
