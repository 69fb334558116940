/*
 * Ordered list of ConstraintEdge objects forming a cycle, with a check for the same cycle starting
 * at another edge and a lookup for the first edge whose column accepts null.
 */
using System.Collections;
using System;
using System.Text;

namespace Server.Services.Replication.Dependencies 
{
	public class Cycle : ArrayList
	{
		public new ConstraintEdge this[int i]
		{
			get { return (ConstraintEdge)base[i]; }
		}

		public int Add(ConstraintEdge value)
		{
			return base.Add(value);
		}

		/// <summary>
		/// Two cycles match when one is a rotation of the other, with edges compared by reference.
		/// Example: [a, b, c] and [b, c, a] match at shift 2. Two empty cycles do not match, since
		/// the loop never runs.
		/// </summary>
		public bool IsSomeCycle(Cycle cmp)
		{
			if (Count != cmp.Count)
				return false;

			for (int i = 0; i < Count; i++)
				if (CompareWithShift(cmp, i))
					return true;

			return false;
		}

		private bool CompareWithShift(Cycle cmp, int shift) {
			for (int i = 0; i < Count; i++) 
				if (this[i] != cmp[(i + shift) % Count])
					return false;

			return true;
		}

		/// <summary>
		/// Returns the first nullable edge in list order and throws when there is none.
		/// </summary>
		public ConstraintEdge GetNullableEgde()
		{
			foreach (ConstraintEdge edge in this)
			{
				if (edge.Nullable)
					return edge;
			}
			throw new Exception("Not found nullable constraints in cycle: " + ToString());
		}

        public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			foreach (ConstraintEdge edge in this)
			{
				sb.Append(edge.ToString());
				sb.Append("; ");
			}
			return sb.ToString();
		}
	}
}
