/*
 * Algorithm contract whose implementations take an ITimeStamperVisitor and hook its discover and
 * finish handlers into their vertex events.
 */
using Server.Services.Replication.Dependencies.QuickGraph.Concepts.Visitors;

namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts.Algorithms
{
    /// <summary>
    /// Time stamper algorithm
    /// </summary>
    public interface ITimeStamperAlgorithm : IAlgorithm
    {
        void RegisterTimeStamperHandlers(ITimeStamperVisitor vis);
    }
}
