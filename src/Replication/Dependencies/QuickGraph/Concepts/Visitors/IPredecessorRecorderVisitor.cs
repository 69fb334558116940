/*
 * Visitor with handler-shaped methods for vertex initialization and tree-edge events.
 */
namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts.Visitors
{
    public interface IPredecessorRecorderVisitor
    {
        void InitializeVertex(object sender, VertexEventArgs args);
        void TreeEdge(object sender, EdgeEventArgs args);
    }
}
