/*
 * Graph contract that enumerates, untyped, the vertices adjacent to a given vertex.
 */
using System.Collections;

namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts.Traversals
{
    public interface IAdjacencyGraph
    {
        IEnumerable AdjacentVertices(IVertex v);
    }
}
