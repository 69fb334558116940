namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts.Providers
{
/// <summary>
/// Provides edges
/// </summary>
public interface IEdgeProvider
{
    /// <summary>
    /// Creates an edge from u to v, so a graph can make edges without knowing their concrete type.
    /// </summary>
    IEdge ProvideEdge(IVertex u, IVertex v);
}
}
