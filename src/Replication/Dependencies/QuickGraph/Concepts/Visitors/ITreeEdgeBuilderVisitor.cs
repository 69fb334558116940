/*
 * Visitor with one handler-shaped method that receives tree-edge events.
 */
namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts.Visitors
{
    public interface ITreeEdgeBuilderVisitor
    {
        void TreeEdge(object sender, EdgeEventArgs args);
    }
}
