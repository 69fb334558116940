/*
 * Graph contract exposing its edge count and an untyped enumerable of edges.
 */
using System.Collections;

namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts.Traversals
{
public interface IEdgeListGraph : IGraph
{
    int EdgesCount{get;}
    IEnumerable Edges{get;}
}
}
