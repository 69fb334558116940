using System.Collections;

namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts.Traversals
{
/// <summary>
/// The vertex list graph interface. Provides access to the set of 
/// vertices in the graph.
/// </summary>
    public interface IVertexListGraph : IIncidenceGraph
    {
        /// <summary>
        /// VerticesCount matches the number of items Vertices yields. Each item needs a cast to
        /// IVertex.
        /// </summary>
        int VerticesCount{get;}
        IEnumerable Vertices{get;}
    }
}
