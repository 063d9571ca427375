using System.Collections;

namespace Common.Collections
{
    /// <summary>
    /// A set that keeps its items in the order they were first added.
    /// </summary>
    public class OrderedSet<T> : IEnumerable<T>
    {
        private readonly List<T> _items = new List<T>();
        private readonly HashSet<T> _set = new HashSet<T>();

        /// <summary>
        /// Adds the item unless the set holds it already; true when added.
        /// </summary>
        public bool Add(T item)
        {
            if (!_set.Add(item))
            {
                return false;
            }
            _items.Add(item);
            return true;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
