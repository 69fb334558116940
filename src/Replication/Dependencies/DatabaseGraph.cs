/*
 * Models tables as vertices and constraints as directed edges so that tables can be ordered by
 * dependency. Table names are trimmed and upper-cased on both insert and lookup, so name matching
 * ignores case and outer spaces. ComputeCycles finds cycles by running a breadth-first search from
 * each table. The sorting methods first break each found cycle by removing one of its edges, then
 * run a topological sort. Removed edges are recorded on their source table and stay out of the
 * graph afterwards.
 */
using System;
using System.Collections;
using Server.Services.Replication.Dependencies.QuickGraph.Concepts;
using Server.Services.Replication.Dependencies.QuickGraph.Representations;
using Server.Services.Replication.Dependencies.QuickGraph.Algorithms;
using Server.Services.Replication.Dependencies.QuickGraph.Algorithms.Search;
using Server.Services.Replication.Dependencies.QuickGraph.Algorithms.Visitors;
using Server.Services.Replication.Dependencies.QuickGraph.Concepts.Providers;
using Server.Services.Replication.Dependencies.QuickGraph.Concepts.Traversals;
using Server.Services.Replication.Dependencies.QuickGraph.Concepts.Modifications;

namespace Server.Services.Replication.Dependencies{
	public class DatabaseGraph : AdjacencyGraph{	
		
		/// <summary>
		/// Filled by ComputeCycles and read by ResolveCycles; it is null until the first
		/// computation.
		/// </summary>
		private IList cycles = null;
		
		public DatabaseGraph():base(new DBVertexAndEdgeProvider(), true){			
		}
		
		/// <summary>
		/// Returns the existing vertex when a table with the same normalized name is already
		/// present, so repeated calls never duplicate a table.
		/// </summary>
		public TableVertex AddTableVertex(String name) {
			name = name.Trim().ToUpper();
			
			TableVertex result = FindTableVertex(name);
			if (result == null){
				result = (TableVertex)AddVertex();
				result.Name = name;
			}
			
			return result;
		}
		
		/// <summary>
		/// Returns null if either table has not been added. Only one edge is kept per pair: a
		/// repeat call returns the existing edge and leaves its field name unchanged.
		/// </summary>
		public ConstraintEdge AddConstraintEdge(string source, string target, string fieldName){
			TableVertex start = FindTableVertex(source);
			TableVertex end = FindTableVertex(target);

			if (start == null) return null;
			if (end == null) return null;

			if (ContainsEdge(start, end)){
				foreach (IEdge edge in OutEdges(start)){
					if (edge.Target == end){
						return (ConstraintEdge)edge;
					}
				}
				throw new InvalidOperationException("edge contains but not found");
			}
			else{
				ConstraintEdge result = (ConstraintEdge)AddEdge(start, end);
				result.FieldName = fieldName;
				return result;
			}
		}
		
		private TableVertex FindTableVertex(String name){
			name = name.Trim().ToUpper();

			foreach (TableVertex vertex in Vertices)
				if (vertex.Name == name)
					return vertex;
			return null;
		}
		
		public IList ComputeCycles(){
			cycles = new ArrayList();

			BreadthFirstSearchAlgorithm bfs = new BreadthFirstSearchAlgorithm(this);
			PredecessorRecorderVisitor recorder = new PredecessorRecorderVisitor();
			bfs.RegisterPredecessorRecorderHandlers(recorder);
			
			foreach (TableVertex vertex in Vertices){
				bfs.Compute(vertex);
				foreach (TableVertex target in Vertices){
					// A recorded predecessor means target was reached from vertex, so an edge from
					// target back to vertex closes a cycle.
					ConstraintEdge edge = (ConstraintEdge)recorder.Predecessors[target];
					if (edge != null){
						foreach (IEdge oedge in OutEdges(target)){
							if (oedge.Target == vertex){
								Cycle cycle = findPath(recorder, target, vertex);
								cycle.Add(oedge);
								AddCycleIfNotExist(cycle);
							}
						}
					}
				}
				// Self-loops are checked separately, because the search start has no predecessor
				// and the loop above cannot see them.
				foreach (IEdge oedge in OutEdges(vertex)){
					ConstraintEdge edge = (ConstraintEdge)oedge;
					if (edge.Target == vertex){
						Cycle cycle = new Cycle();
						cycle.Add(edge);
						AddCycleIfNotExist(cycle);
					}					
				}
			}
			
			return cycles;
		}		

		public IList ReversedTopologicalSort(){
			return topologicalSortInternal();
		}
		
		private ArrayList topologicalSortInternal(){
			// Cycles must be broken before sorting, and breaking them removes edges from the graph
			// permanently.
			ComputeCycles();
			ResolveCycles();
			
			ArrayList result = new ArrayList();
			
			TopologicalSortAlgorithm sort = new TopologicalSortAlgorithm(this, result);
			sort.Compute();
			
			return result;
		}		
		
		public IList TopologicalSort(){
			ArrayList result = topologicalSortInternal();
			result.Reverse();
			return result;
		}
		
		/// <summary>
		/// Walks predecessor edges back from dest to vertex, inserting at the front so the edges
		/// run from vertex onward; for A-&gt;B-&gt;C it yields [A-&gt;B, B-&gt;C].
		/// </summary>
		private Cycle findPath(PredecessorRecorderVisitor recorder, TableVertex dest, TableVertex vertex){
			Cycle result = new Cycle();
			
			IVertex fvertex = dest;
			while (fvertex != vertex){
				ConstraintEdge edge = (ConstraintEdge)recorder.Predecessors[fvertex];
				result.Insert(0, edge);
				fvertex = edge.Source;
			}
			
			return result;
		}

		private void ResolveCycles(){
			foreach (Cycle cycle in cycles){
				ConstraintEdge insufficientEdge = cycle.GetNullableEgde();
				// An edge shared by overlapping cycles may already have been removed; the index
				// check keeps it from being removed twice.
				if (this.Edges.IndexOf(insufficientEdge) >= 0){
					RemoveEdge(insufficientEdge);
					insufficientEdge.Source.RemovedConstraints.Add(insufficientEdge);
				}
			}
		}

		private void AddCycleIfNotExist(Cycle cycle){
			foreach (Cycle contains in cycles){
				if (cycle.IsSomeCycle(contains)) return;
			}
			cycles.Add(cycle);
		}
		
		public bool ContainsTableVertex(string table){
			return FindTableVertex(table) != null;
		}

	}
	
	public class DBVertexAndEdgeProvider: IVertexAndEdgeProvider{
	
		public IVertex ProvideVertex()
		{
			// Starts with a blank name, which AddTableVertex sets after creation.
			return new TableVertex("");
		}
		
		public IEdge ProvideEdge(IVertex u, IVertex v)
		{
			// Starts with a blank field name, which AddConstraintEdge sets.
			return new ConstraintEdge((TableVertex)u, (TableVertex)v, "");
		}
	}
	
}
