/*
 * Graph contract that can create a new vertex and remove one.
 */
namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts.Modifications
{
    public interface IVertexMutableGraph : IGraph
    {
        IVertex AddVertex();
        void RemoveVertex(IVertex u);
    }
}
