using System.Collections;

namespace Common.Collections
{
    /// <summary>
    /// A set that keeps its items in the order they were first added; repeats are dropped.
    /// </summary>
    public class OrderedSet<T> : IEnumerable<T>
    {
        private readonly List<T> _items = new List<T>();

        private readonly HashSet<T> _seen = new HashSet<T>();

        public OrderedSet()
        {
        }

        public OrderedSet(IEnumerable<T> items)
        {
            AddRange(items);
        }

        public bool Add(T item)
        {
            if (!_seen.Add(item))
            {
                return false;
            }
            _items.Add(item);
            return true;
        }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
