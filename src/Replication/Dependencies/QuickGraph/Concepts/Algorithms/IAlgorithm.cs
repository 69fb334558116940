namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts.Algorithms
{
    /// <summary>
    /// The base algorithm interface
    /// </summary>
    public interface IAlgorithm
    {
        /// <summary>
        /// Visited graph
        /// </summary>
        object VisitedGraph{get;}
    }
}
