namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts.Predicates
{
    /// <summary>
    /// Predicate on edge
    /// </summary>
    public interface IEdgePredicate
    {
        /// <summary>
        /// Used by the RemoveEdgeIf family to pick the edges to remove.
        /// </summary>
        bool Test(IEdge e);
    }
}
