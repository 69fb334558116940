/*
 * Directed edge with fixed, non-null source and target vertices, exposed both as Vertex and
 * through the IEdge interface.
 */
using System;
using Server.Services.Replication.Dependencies.QuickGraph.Concepts;

namespace Server.Services.Replication.Dependencies.QuickGraph 
{
    public class Edge : IEdge, IComparable
    {
        private readonly Vertex m_Source;
        private readonly Vertex m_Target;

        /// <summary>
        /// Constructor. Requires two inputs: Source and Target 
        /// </summary>
        /// <param name="source">Source Vertex</param>
        /// <param name="target">Target Vertex</param>
        public Edge(Vertex source, Vertex target)
        {
            if (source == null)
                throw new ArgumentNullException("Source");
            if (target == null)
                throw new ArgumentNullException("Target");

            m_Source = source;
            m_Target = target;
        }

        /// <summary>
        /// Gets Source Vertex of an Edge
        /// </summary>
        public Vertex Source { get { return m_Source; } }
        /// <summary>
        /// Gets Target Vertex of an Edge
        /// </summary>
        public Vertex Target { get { return m_Target; } }


        #region IComparable Members

        /// <summary>
        /// Orders edges by hash code, so distinct edges with equal hash codes compare as 0. Any
        /// non-Edge argument, null included, throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (!(obj is Edge)) 
                throw new ArgumentException("Cannot compare two objects");

            return GetHashCode().CompareTo(obj.GetHashCode());
        }

        #endregion

        #region IEdge Members

        /// <summary>
        /// The explicit IEdge members return the same vertices as the public properties.
        /// </summary>
        IVertex IEdge.Source
        {
            get { return Source; }
        }

        IVertex IEdge.Target
        {
            get { return Target; }
        }

        #endregion
    }

}
