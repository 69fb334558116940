/*
 * Visitor with three methods shaped as (sender, event args) handlers for vertex initialization,
 * discovery and finish events, so an algorithm can attach them to its own events.
 */
namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts.Visitors
{
    /// <summary>
    /// for event pattern see: 
    /// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/dv_vstechart/html/vbtchEventCS.asp
    /// </summary>
    public interface IVertexColorizerVisitor
    {
        void InitializeVertex(object sender, VertexEventArgs args);
        void DiscoverVertex(object sender, VertexEventArgs args);
        void FinishVertex(object sender, VertexEventArgs args);
    }
}
