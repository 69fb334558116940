namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts.Providers
{
/// <summary>
/// Provides a vertex
/// </summary>
public interface IVertexProvider
{
    /// <summary>
    /// Supplies new vertices, so a graph does not need to fix their concrete type.
    /// </summary>
    IVertex ProvideVertex();
}
}
