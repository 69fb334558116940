using System.Collections;
using Server.Services.Replication.Dependencies.QuickGraph.Concepts.Visitors;

namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts.Algorithms
{
    /// <summary>
    /// vertex colorizer interface
    /// </summary>
    public interface IVertexColorizerAlgorithm : IAlgorithm
    {
        /// <summary>
        /// Vertex to color dictionary
        /// </summary>
        IDictionary Colors { get;}

        /// <summary>
        /// Colors is a non-generic IDictionary, so values must be cast back to GraphColor when
        /// read.
        /// </summary>
        void RegisterVertexColorizerHandlers(IVertexColorizerVisitor vis);
    }
}
