/*
 * Visitor with handler-shaped methods for vertex discovery and vertex finish events.
 */
namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts.Visitors
{
    public interface ITimeStamperVisitor
    {
        void DiscoverVertex(object sender, VertexEventArgs args);
        void FinishVertex(object sender, VertexEventArgs args);
    }
}
