namespace Common.Stateful
{
    /// <summary>
    /// Base of the state machines: each object runs its events one at a time, in the order they
    /// were queued, on a thread-pool work item of its own. Handlers are registered per event type;
    /// an event goes to the handler of its type, or of its nearest base type that has one.
    /// </summary>
    public abstract class StatefulObject : IDisposable
    {
        public abstract class StateBase
        {
            public override string ToString() => GetType().Name;
        }

        /// <summary>
        /// The state every object starts in.
        /// </summary>
        public class Initial : StateBase
        {
        }

        public class Final : StateBase
        {
        }

        public abstract class EventBase
        {
            public override string ToString() => GetType().Name;
        }

        /// <summary>
        /// An event whose sender waits until a handler, or whoever the handler passed it on to,
        /// completes it.
        /// </summary>
        public abstract class WaitableEvent : EventBase
        {
            public abstract void Complete(Exception error = null);
        }

        /// <summary>
        /// A waitable event whose task gives Result. Only the first completion counts.
        /// </summary>
        public abstract class WaitableEventTaskBase<R> : WaitableEvent
        {
            private readonly TaskCompletionSource<R> _completion = new TaskCompletionSource<R>(TaskCreationOptions.RunContinuationsAsynchronously);

            public R Result { get; set; }

            public Task<R> Task => _completion.Task;

            public Task<R> WaitAndValidate() => Task;

            public override void Complete(Exception error = null)
            {
                if (error != null)
                {
                    _completion.TrySetException(error);
                }
                else
                {
                    _completion.TrySetResult(Result);
                }
            }
        }

        public abstract class WaitableEventTaskBase<P, R> : WaitableEventTaskBase<R>
        {
            protected WaitableEventTaskBase(P parameters)
            {
                Parameters = parameters;
            }

            public P Parameters { get; }
        }

        public abstract class WaitableEventTask<R> : WaitableEventTaskBase<R>
        {
        }

        /// <summary>
        /// A waitable event whose subclass supplies the parameters.
        /// </summary>
        public abstract class WaitableEventTask<P, R> : WaitableEventTaskBase<R>
        {
            public abstract P Parameters { get; }
        }

        private readonly Dictionary<Type, Action<EventBase>> _handlers = new Dictionary<Type, Action<EventBase>>();
        private readonly Queue<EventBase> _events = new Queue<EventBase>();
        private bool _running;
        private int _loopthread;

        protected StatefulObject()
        {
            State = new Initial();
        }

        protected StateBase State { get; private set; }

        /// <summary>
        /// True on the thread that is running this object's events.
        /// </summary>
        protected bool IsProcessing => Volatile.Read(ref _loopthread) == Environment.CurrentManagedThreadId;

        protected virtual bool ShowEvents => false;

        protected virtual bool ShowState => false;

        protected void AddHandler<E>(Action<E> handler) where E : EventBase
        {
            lock (_handlers)
            {
                _handlers[typeof(E)] = e => handler((E)e);
            }
        }

        /// <summary>
        /// Queues the event from any thread and returns it. An event queued by a handler runs after
        /// that handler.
        /// </summary>
        protected E QueueEvent<E>(E e) where E : EventBase
        {
            bool start;
            lock (_events)
            {
                _events.Enqueue(e);
                start = !_running;
                _running = true;
            }
            if (start)
            {
                ThreadPool.QueueUserWorkItem(_ => ProcessEvents());
            }
            return e;
        }

        private void ProcessEvents()
        {
            Volatile.Write(ref _loopthread, Environment.CurrentManagedThreadId);
            while (true)
            {
                EventBase e;
                lock (_events)
                {
                    if (_events.Count == 0)
                    {
                        Volatile.Write(ref _loopthread, 0);
                        _running = false;
                        return;
                    }
                    e = _events.Dequeue();
                }
                Dispatch(e);
            }
        }

        /// <summary>
        /// A handler that throws faults its waitable event; the loop goes on with the next event.
        /// </summary>
        private void Dispatch(EventBase e)
        {
            Action<EventBase> handler = null;
            lock (_handlers)
            {
                for (Type t = e.GetType(); handler == null && t != null; t = t.BaseType)
                {
                    _handlers.TryGetValue(t, out handler);
                }
            }
            Trace(ShowEvents, "M5301-04: event [" + e + "] in state [" + State + "].");
            if (handler == null)
            {
                ReportUnhandledEvent(e);
                return;
            }
            try
            {
                handler(e);
            }
            catch (Exception x)
            {
                Warning(true, "W5301-01: event [" + e + "] failed in state [" + State + "]: " + x.Message, x);
                (e as WaitableEvent)?.Complete(x);
            }
        }

        protected void SetState(StateBase snew)
        {
            StateBase sold = State;
            Trace(ShowState, "M5301-05: state [" + sold + "] => [" + snew + "].");
            OnExitState(sold);
            State = snew;
            OnEnterState(snew);
        }

        protected virtual void OnEnterState(StateBase snew)
        {
        }

        protected virtual void OnExitState(StateBase sold)
        {
        }

        /// <summary>
        /// A waitable event that no state takes completes with an error, so its sender is released.
        /// </summary>
        protected void ReportUnhandledEvent(EventBase e)
        {
            Warning(true, "W5301-02: event [" + e + "] was not handled in state [" + State + "].");
            (e as WaitableEvent)?.Complete(new InvalidOperationException("E5301-03: event [" + e + "] not handled in state [" + State + "]."));
        }

        protected void Trace(bool condition, string message, params object[] data)
        {
            Trace(condition, LogSeverity.debug, message, data);
        }

        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(severity)
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }

        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateWarning()
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
