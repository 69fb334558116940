namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts.Predicates
{
    /// <summary>
    /// Predicate on vertex
    /// </summary>
    public interface IVertexPredicate
    {
        /// <summary>
        /// Vertex counterpart of IEdgePredicate, testing one vertex at a time.
        /// </summary>
        bool Test(IVertex v);
    }
}
