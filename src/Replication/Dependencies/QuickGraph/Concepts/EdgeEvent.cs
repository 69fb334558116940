namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts
{
    /// <summary>
    /// Edge event handle
    /// </summary>
    public delegate void EdgeHandler(object sender, EdgeEventArgs args);
}
