namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts
{
    /// <summary>
    /// Color values for a vertex or edge.
    /// </summary>
    /// <remarks>
    /// White: Vertex has not been discovered yet.
    /// Gray: Vertex has been discovered but has not been finished.
    /// Black: Vertex has been discovered and is finished.
    /// </remarks>
    public enum GraphColor
    {
        /// <summary>
        /// White comes first, so an unset color value reads as White, meaning undiscovered.
        /// </summary>
        White,
        /// <summary>
        /// Black precedes Gray, so numeric order does not follow discovery order.
        /// </summary>
        Black,
        Gray
    }
}
