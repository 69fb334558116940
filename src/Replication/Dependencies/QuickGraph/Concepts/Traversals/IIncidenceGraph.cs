/*
 * Graph contract that gives a vertex's out-degree and its out-edges. The out-edges come as a
 * non-generic IEnumerable, so callers must cast each item themselves.
 */
using System.Collections;
using Server.Services.Replication.Dependencies.QuickGraph.Concepts;
using Server.Services.Replication.Dependencies.QuickGraph.Concepts.Visitors;

namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts.Traversals
{
    /// <summary>
    /// Incidence graph
    /// </summary>
    public interface IIncidenceGraph : IGraph
    {
        int OutDegree(IVertex v);
        IEnumerable OutEdges(IVertex v);
    }
}
