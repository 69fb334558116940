// Stand-in for the Iesi.Collections 1.x set API that the server's code calls (HashedSet, ListSet,
// SortedSet, AddAll, Minus, ContainsAll), over the BCL sets.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Iesi.Collections.Generic
{
    public interface ISet<T> : ICollection<T>
    {
        bool AddAll(IEnumerable<T> items);
        bool ContainsAll(IEnumerable<T> items);
        ISet<T> Minus(ISet<T> other);
    }

    public class HashedSet<T> : HashSet<T>, ISet<T>
    {
        public HashedSet() { }
        public HashedSet(IEnumerable<T> items) : base(items) { }

        public bool AddAll(IEnumerable<T> items)
        {
            int count = Count;
            UnionWith(items);
            return Count != count;
        }

        public bool ContainsAll(IEnumerable<T> items)
        {
            return IsSupersetOf(items);
        }

        public ISet<T> Minus(ISet<T> other)
        {
            return new HashedSet<T>(this.Except(other));
        }
    }
}
