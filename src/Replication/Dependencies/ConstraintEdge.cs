/*
 * Graph edge between two TableVertex objects that carries a foreign key column name and whether
 * that column accepts null; ChangesApplier sets Nullable from the database, and Cycle picks a
 * nullable edge by it.
 */
using System;
using Server.Services.Replication.Dependencies.QuickGraph;

namespace Server.Services.Replication.Dependencies 
{
	public class ConstraintEdge : Edge
	{
		public ConstraintEdge(TableVertex source, TableVertex target, string fieldName)
            :base(source, target)
		{
			FieldName = fieldName;
		}

	    public string FieldName { get; set; }

	    public bool Nullable { get; set; }

        /// <summary>
        /// The cast always holds because the constructor accepts only TableVertex endpoints.
        /// </summary>
        public new TableVertex Source { get { return (TableVertex)base.Source; } }
        public new TableVertex Target { get { return (TableVertex)base.Target; } }

	    /// <summary>
	    /// Example: source B, field A_ID and target A give 'B(A_ID) -&gt; A'.
	    /// </summary>
	    public override string ToString()
		{
			return String.Format("{0}({1}) -> {2}", Source.Name, FieldName, Target.Name);
		}

	}
}
