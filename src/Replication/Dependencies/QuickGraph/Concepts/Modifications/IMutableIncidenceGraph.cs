/*
 * Joins edge mutation with out-edge traversal. It adds removal of a vertex's out-edges that match
 * an IEdgePredicate.
 */
using Server.Services.Replication.Dependencies.QuickGraph.Concepts.Predicates;
using Server.Services.Replication.Dependencies.QuickGraph.Concepts.Traversals;

namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts.Modifications
{
    public interface IMutableIncidenceGraph :
        IEdgeMutableGraph,
        IIncidenceGraph
    {
        void RemoveOutEdgeIf(IVertex u, IEdgePredicate pred);
    }
}
