using System.Collections;

namespace Common
{
    /// <summary>
    /// Collects disposable objects and, when enabled, disposes them together when the context is
    /// disposed, the last added first.
    /// </summary>
    public class DisposalContext : IDisposable
    {
        private readonly List<IDisposable> _items = new List<IDisposable>();

        /// <summary>
        /// When not enabled, Dispose only forgets the items and disposes none.
        /// </summary>
        private readonly bool _enabled;

        public DisposalContext(bool enabled)
        {
            _enabled = enabled;
        }

        public void AddDisposal(IDisposable item)
        {
            lock (_items)
            {
                _items.Add(item);
            }
        }

        public void AddDisposal(IEnumerable items)
        {
            // Items that are not IDisposable are skipped.
            foreach (var item in items.OfType<IDisposable>())
            {
                AddDisposal(item);
            }
        }

        public void Dispose()
        {
            IDisposable[] items;
            lock (_items)
            {
                // The items are copied and cleared under the lock, so they are disposed outside
                // it. A second Dispose finds nothing to dispose.
                items = _items.ToArray();
                _items.Clear();
            }
            if (_enabled)
            {
                foreach (var item in Enumerable.Reverse(items))
                {
                    // If one Dispose throws, the items added before it are not disposed, but they
                    // are already forgotten.
                    item.Dispose();
                }
            }
        }
    }
}
