/*
 * Adds edge creation, edge removal by endpoints or by instance, and ClearVertex to vertex
 * mutation.
 */
namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts.Modifications
{
public interface IEdgeMutableGraph : IVertexMutableGraph
{
    void ClearVertex(IVertex u);
    IEdge AddEdge(IVertex u, IVertex v);
    void RemoveEdge(IVertex u, IVertex v);
    void RemoveEdge(IEdge e);
}
}
