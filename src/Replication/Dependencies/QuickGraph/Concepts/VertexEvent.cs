namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts
{
    /// <summary>
    /// Vertex event handle
    /// </summary>
    public delegate void VertexHandler(object sender, VertexEventArgs args);
}
