/*
 * Incidence graph that also gives each vertex's in-edges, as an untyped enumerable, along with its
 * in-degree and total degree.
 */
using System.Collections;

namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts.Traversals
{
    /// <summary>
    /// The incidence interface.
    /// </summary>
    public interface IBidirectionalGraph : IIncidenceGraph
    {
        int InDegree(IVertex v);
        int Degree(IVertex v);
        IEnumerable InEdges(IVertex v); 
    }
}
