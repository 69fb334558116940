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

namespace Iesi.Collections.Generic
{
    public class SortedSet<T> : System.Collections.Generic.SortedSet<T>, ISet<T>
    {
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
            var result = new SortedSet<T>();
            result.UnionWith(this.Except(other));
            return result;
        }
    }
}

namespace Iesi.Collections
{
    /// <summary>
    /// The Iesi.Collections ISet also declares Add, Contains, Remove, Union, Intersect and more.
    /// This stub declares only AddAll and Minus, so a ListSet here has no single-item add, lookup
    /// or removal.
    /// </summary>
    public interface ISet : ICollection
    {
        bool AddAll(ICollection items);
        ISet Minus(ISet other);
    }

    /// <summary>A set that keeps insertion order; equality is the elements' Equals.</summary>
    public class ListSet : ISet
    {
        private readonly ArrayList items = new ArrayList();

        public ListSet() { }

        public ListSet(ICollection items)
        {
            AddAll(items);
        }

        public bool AddAll(ICollection collection)
        {
            bool changed = false;
            foreach (object item in collection)
                if (!items.Contains(item))
                {
                    items.Add(item);
                    changed = true;
                }
            return changed;
        }

        public ISet Minus(ISet other)
        {
            var result = new ListSet();
            foreach (object item in items)
                if (!other.Cast<object>().Contains(item))
                    result.items.Add(item);
            return result;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public object SyncRoot
        {
            get { return items.SyncRoot; }
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public void CopyTo(System.Array array, int index)
        {
            items.CopyTo(array, index);
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }
}
