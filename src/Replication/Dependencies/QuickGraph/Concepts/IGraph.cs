/*
 * Base graph contract reporting whether it is directed and allows parallel edges.
 */
namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts
{
public interface IGraph
{
    bool IsDirected{get;}
    bool AllowParallelEdges{get;}
}
}
