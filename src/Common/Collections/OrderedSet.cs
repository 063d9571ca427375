using System.Collections;

namespace Common.Collections
{
    /// <summary>
    /// A set that keeps the order items were first added in.
    /// </summary>
    public class OrderedSet<T> : IEnumerable<T>
    {
        private readonly List<T> _items = new List<T>();

        private readonly HashSet<T> _set = new HashSet<T>();

        public bool Add(T item)
        {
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
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
