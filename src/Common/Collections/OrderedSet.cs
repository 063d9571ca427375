using System.Collections;

namespace Common.Collections
{
    /// <summary>
    /// A set that keeps its items in the order they were first added; adding one again changes
    /// nothing.
    /// </summary>
    public class OrderedSet<T> : IEnumerable<T>
    {
        private readonly List<T> _items = new List<T>();

        /// <summary>
        /// The list keeps the order and the set checks for duplicates. Both always hold the same
        /// items.
        /// </summary>
        private readonly HashSet<T> _set = new HashSet<T>();

        public OrderedSet()
        {
        }

        public OrderedSet(IEnumerable<T> items)
        {
            AddRange(items);
        }

        public int Count => _items.Count;

        public bool Add(T item)
        {
            // A duplicate is found by the default equality of T, so for reference types it is the
            // same instance.
            if (!_set.Add(item))
            {
                return false;
            }
            _items.Add(item);
            return true;
        }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                Add(item);
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            // There is no removal, so items are always listed in the order they were first added.
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
