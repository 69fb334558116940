// Stand-in for the parts of QuickGraph (1.x/2.x, non-generic) that the in-tree copy under
// src/Replication/Dependencies/QuickGraph names and does not hold: IVertex, Vertex, the event
// args, the vertex-and-edge provider, AdjacencyGraph, breadth-first search, the predecessor
// recorder and the topological sort. The searches are handed on to the QuikGraph package.
// Compiled into Server (it implements the in-tree interfaces), not into Stubs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Server.Services.Replication.Dependencies.QuickGraph.Concepts;
using Server.Services.Replication.Dependencies.QuickGraph.Concepts.Algorithms;
using Server.Services.Replication.Dependencies.QuickGraph.Concepts.Providers;
using Server.Services.Replication.Dependencies.QuickGraph.Concepts.Traversals;
using Server.Services.Replication.Dependencies.QuickGraph.Concepts.Visitors;
using QEdge = QuikGraph.TaggedEdge<Server.Services.Replication.Dependencies.QuickGraph.Concepts.IVertex, Server.Services.Replication.Dependencies.QuickGraph.Concepts.IEdge>;
using QGraph = QuikGraph.AdjacencyGraph<Server.Services.Replication.Dependencies.QuickGraph.Concepts.IVertex, QuikGraph.TaggedEdge<Server.Services.Replication.Dependencies.QuickGraph.Concepts.IVertex, Server.Services.Replication.Dependencies.QuickGraph.Concepts.IEdge>>;

namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts
{
    public interface IVertex : IComparable
    {
        int ID { get; }
    }

    public class VertexEventArgs : EventArgs
    {
        public VertexEventArgs(IVertex vertex)
        {
            Vertex = vertex;
        }

        public IVertex Vertex { get; private set; }
    }

    public class EdgeEventArgs : EventArgs
    {
        public EdgeEventArgs(IEdge edge)
        {
            Edge = edge;
        }

        public IEdge Edge { get; private set; }
    }
}

namespace Server.Services.Replication.Dependencies.QuickGraph.Concepts.Providers
{
    public interface IVertexAndEdgeProvider : IVertexProvider, IEdgeProvider
    {
    }
}

namespace Server.Services.Replication.Dependencies.QuickGraph
{
    public class Vertex : IVertex
    {
        private static int lastId;
        private readonly int id = System.Threading.Interlocked.Increment(ref lastId);

        public int ID
        {
            get { return id; }
        }

        public int CompareTo(object obj)
        {
            return id.CompareTo(((IVertex)obj).ID);
        }
    }

    /// <summary>The in-tree graph as a QuikGraph graph, each edge tagged with the original one.</summary>
    internal static class QuikGraphs
    {
        public static QGraph From(IVertexListGraph graph)
        {
            var result = new QGraph(true);
            foreach (IVertex v in graph.Vertices)
                result.AddVertex(v);
            foreach (IVertex v in graph.Vertices)
                foreach (IEdge e in graph.OutEdges(v))
                    result.AddEdge(new QEdge(e.Source, e.Target, e));
            return result;
        }
    }
}

namespace Server.Services.Replication.Dependencies.QuickGraph.Representations
{
    /// <summary>Directed graph: vertices and edges made by the provider, out-edges kept per vertex.</summary>
    public class AdjacencyGraph : IVertexListGraph
    {
        private readonly IVertexAndEdgeProvider provider;
        private readonly bool allowParallelEdges;
        private readonly List<IVertex> vertices = new List<IVertex>();
        private readonly Dictionary<IVertex, List<IEdge>> outEdges = new Dictionary<IVertex, List<IEdge>>();

        public AdjacencyGraph(IVertexAndEdgeProvider provider, bool allowParallelEdges)
        {
            this.provider = provider;
            this.allowParallelEdges = allowParallelEdges;
        }

        public bool IsDirected
        {
            get { return true; }
        }

        public bool AllowParallelEdges
        {
            get { return allowParallelEdges; }
        }

        public int VerticesCount
        {
            get { return vertices.Count; }
        }

        public IEnumerable Vertices
        {
            get { return vertices.ToArray(); }
        }

        /// <summary>All edges, in the order they were added per vertex.</summary>
        public ArrayList Edges
        {
            get { return new ArrayList(vertices.SelectMany(v => outEdges[v]).ToArray()); }
        }

        public IVertex AddVertex()
        {
            IVertex v = provider.ProvideVertex();
            vertices.Add(v);
            outEdges[v] = new List<IEdge>();
            return v;
        }

        public IEdge AddEdge(IVertex u, IVertex v)
        {
            if (!allowParallelEdges && ContainsEdge(u, v))
                throw new InvalidOperationException("Parallel edges are not allowed");
            IEdge e = provider.ProvideEdge(u, v);
            outEdges[u].Add(e);
            return e;
        }

        public bool ContainsEdge(IVertex u, IVertex v)
        {
            return outEdges[u].Any(e => e.Target == v);
        }

        public void RemoveEdge(IEdge e)
        {
            outEdges[e.Source].Remove(e);
        }

        public int OutDegree(IVertex v)
        {
            return outEdges[v].Count;
        }

        public IEnumerable OutEdges(IVertex v)
        {
            return outEdges[v].ToArray();
        }
    }
}

namespace Server.Services.Replication.Dependencies.QuickGraph.Algorithms.Visitors
{
    /// <summary>Predecessors[vertex]: the tree edge that reached the vertex in the last search, or null.</summary>
    public class PredecessorRecorderVisitor : IPredecessorRecorderVisitor
    {
        private readonly Hashtable predecessors = new Hashtable();

        public IDictionary Predecessors
        {
            get { return predecessors; }
        }

        public void InitializeVertex(object sender, VertexEventArgs args)
        {
            predecessors.Remove(args.Vertex);
        }

        public void TreeEdge(object sender, EdgeEventArgs args)
        {
            predecessors[args.Edge.Target] = args.Edge;
        }
    }
}

namespace Server.Services.Replication.Dependencies.QuickGraph.Algorithms.Search
{
    public class BreadthFirstSearchAlgorithm : IPredecessorRecorderAlgorithm
    {
        private readonly IVertexListGraph graph;

        public BreadthFirstSearchAlgorithm(IVertexListGraph graph)
        {
            this.graph = graph;
        }

        public event VertexHandler InitializeVertex;
        public event EdgeHandler TreeEdge;

        public object VisitedGraph
        {
            get { return graph; }
        }

        public void RegisterPredecessorRecorderHandlers(IPredecessorRecorderVisitor vis)
        {
            InitializeVertex += vis.InitializeVertex;
            TreeEdge += vis.TreeEdge;
        }

        /// <summary>Searches from the root; every vertex of the graph is initialized first.</summary>
        public void Compute(IVertex root)
        {
            // QuickGraph's search raises many more events, such as DiscoverVertex, ExamineEdge and
            // FinishVertex. This one raises only InitializeVertex and TreeEdge, and it searches a
            // fresh copy of the graph built on each call.
            var search = new global::QuikGraph.Algorithms.Search.BreadthFirstSearchAlgorithm<IVertex, QEdge>(QuickGraph.QuikGraphs.From(graph));
            search.InitializeVertex += v => { if (InitializeVertex != null) InitializeVertex(this, new VertexEventArgs(v)); };
            search.TreeEdge += e => { if (TreeEdge != null) TreeEdge(this, new EdgeEventArgs(e.Tag)); };
            search.Compute(root);
        }
    }
}

namespace Server.Services.Replication.Dependencies.QuickGraph.Algorithms
{
    /// <summary>
    /// Fills the list so that the source of every edge comes before its target (QuickGraph put each
    /// finished vertex at the front); throws on a cycle.
    /// </summary>
    public class TopologicalSortAlgorithm
    {
        private readonly IVertexListGraph graph;
        private readonly IList vertices;

        public TopologicalSortAlgorithm(IVertexListGraph graph, IList vertices)
        {
            this.graph = graph;
            this.vertices = vertices;
        }

        public void Compute()
        {
            var sort = new global::QuikGraph.Algorithms.TopologicalSort.TopologicalSortAlgorithm<IVertex, QEdge>(QuickGraph.QuikGraphs.From(graph));
            sort.Compute();
            foreach (IVertex v in sort.SortedVertices)
                vertices.Add(v);
        }
    }
}
