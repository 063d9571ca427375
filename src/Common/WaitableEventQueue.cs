using Common.Stateful;

namespace Common
{
    /// <summary>
    /// Holds waitable events until their state machine can serve them; every member takes the one
    /// lock.
    /// </summary>
    public class WaitableEventQueue<T> where T : StatefulObject.WaitableEvent
    {
        private readonly object _lock = new object();
        private Queue<T> _events = new Queue<T>();

        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return _events.Count;
                }
            }
        }

        /// <summary>
        /// Parks the event; true tells the caller that the event will be completed later.
        /// </summary>
        public bool Enqueue(T e)
        {
            lock (_lock)
            {
                _events.Enqueue(e);
            }
            return true;
        }

        public T Dequeue()
        {
            lock (_lock)
            {
                return _events.Dequeue();
            }
        }

        /// <summary>
        /// Takes every event out and hands each, in the order parked, to the action.
        /// </summary>
        public void Requeue(Action<T> action)
        {
            foreach (T e in TakeAll())
            {
                action(e);
            }
        }

        /// <summary>
        /// Takes every event out and completes it, after onEach has set its result; an onEach that
        /// throws completes that event with its error.
        /// </summary>
        public void Complete(Exception error = null, Action<T> onEach = null)
        {
            foreach (T e in TakeAll())
            {
                Exception x = error;
                try
                {
                    onEach?.Invoke(e);
                }
                catch (Exception fault)
                {
                    x = fault;
                }
                e.Complete(x);
            }
        }

        /// <summary>
        /// Moves the events into a new queue, which the caller may complete later; this one is
        /// left empty.
        /// </summary>
        public WaitableEventQueue<T> Detach()
        {
            var result = new WaitableEventQueue<T>();
            lock (_lock)
            {
                result._events = _events;
                _events = new Queue<T>();
            }
            return result;
        }

        private T[] TakeAll()
        {
            lock (_lock)
            {
                T[] result = _events.ToArray();
                _events.Clear();
                return result;
            }
        }
    }
}
