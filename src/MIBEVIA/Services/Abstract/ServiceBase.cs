/*
 * Shared lifecycle for scheme services, built as a state machine that moves from Initial to
 * Initializing and then to Ready or Failed. The first start or request enters Initializing, which
 * fetches the scheme manifest and runs InitializeOverride, then queues either an initialized event
 * or an error event. Events that arrive while initializing wait in _initwaiters. On Ready they are
 * requeued and handled again; on Failed they are completed with the initialization error.
 * ServiceRegistration gives subclasses a time-bounded retry loop for registering with the scheme.
 */
namespace MIBEVIA.Services.Abstract
{
    using Common;
    using Common.Stateful;
    using MIBEVIA.Data.Network;
    using MIBEVIA.Data.Services;
    using MIBEVIA.Schemes;
    using MIBEVIA.Security;

    public abstract class ServiceBase : StatefulObject
    {
        /// <summary>
        /// Holds events that arrived during initialization; subclasses enqueue into it, and
        /// OnEnterState drains it on Ready or Failed.
        /// </summary>
        protected readonly WaitableEventQueue<WaitableEvent> _initwaiters;
        private readonly Lazy<ISchemeManager> _scheme;

        /// <summary>
        /// Gets the scheme manifest.
        /// </summary>
        /// <remarks>
        /// The manifest is ready after the service has been successfully initialized.
        /// </remarks>
        public ISchemeManifest Manifest { get; private set; } = null!;

        /// <summary>
        /// The scheme manager is created on first access, after construction, so the abstract
        /// SchemeURI is read from the fully built subclass.
        /// </summary>
        public ISchemeManager Scheme => _scheme.Value;

        public abstract ICredential Credential { get; }

        public abstract ServiceKind Kind { get; }

        public abstract string SchemeURI { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceBase"/> class.
        /// </summary>
        /// <inheritdoc/>
        public ServiceBase()
        {

            _initwaiters = new WaitableEventQueue<WaitableEvent>();
            // The lazy factory is the overridable ValidateSchemeManager, so subclasses can supply
            // their own manager.
            _scheme = new Lazy<ISchemeManager>(ValidateSchemeManager);

            this.AddHandler<StartEvent>(ProcessStart);
            this.AddHandler<InitializedEvent>(ProcessInitialized);
            this.AddHandler<ErrorEvent>(ProcessError);
        }

        /// <summary>
        /// Returns null when there is no credential or no key identifier, so log lines still
        /// format.
        /// </summary>
        protected string? GetKeyID20() => Credential?.KeyIdentifier?.To20String();

        /// <summary>
        /// Creates a scheme manager instance for this service.
        /// </summary>
        protected virtual ISchemeManager ValidateSchemeManager()
        {
            return new SchemeManager(SchemeURI);
        }

        #region Asynchronous methods
        /// <summary>
        /// Initializes the service for operation.
        /// </summary>
        public Task Initialize()
        {
            return QueueEvent<StartEvent>(new StartEvent()).Task;
        }
        /// <inheritdoc/>
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);

            // Entering Initializing starts the async initialization. Entering Ready re-dispatches
            // every waiting event through QueueEvent, so each one is handled again in the Ready
            // state. Entering Failed completes the waiters with the stored error.
            if (snew is Initializing)
                InitializeWork();
            else if (snew is Ready)
                _initwaiters.Requeue(e => QueueEvent(e));
            else if (snew is Failed failed)
                CompleteInitWaiters(failed.Error);
        }

        private void CompleteInitWaiters(Exception? error = null)
        {
            // The queue is detached first, so the deferred completion acts on a fixed set of
            // waiters.
            var waiters = _initwaiters.Detach();
            // Completion runs on the deferred worker, not inline inside the state transition.
            DeferredCompletionWorker.Instance.QueueWork(() => waiters.Complete(error));
        }

        /// <summary>
        /// Event handler that processes a requiest to start the service.
        /// </summary>
        private void ProcessStart(StartEvent e)
        {
            // Same gating as the minter's ProcessAction: an Initialize call from Initial starts
            // initialization and then waits in the queue. When the waiting StartEvent is requeued
            // on Ready, it returns here and completes with no error.
            if (State is Initial)
                SetState(new Initializing());

            // A later Initialize call on a failed service gets the original initialization error
            // again.
            if (State is Initializing)
                _initwaiters.Enqueue(e);
            else if (State is Ready)
                e.Complete(null);
            else if (State is Failed failed)
                e.Complete(failed.Error);
            else
                e.Complete(new InvalidOperationException($"E5081-11: cannot start in state [{State}]."));
        }

        private void ProcessInitialized(InitializedEvent e)
        {
            // The initialized signal only counts while initializing; in any other state it is
            // reported as unhandled.
            if (State is Initializing)
                SetState(new Ready());
            else
                ReportUnhandledEvent(e);
        }

        private void ProcessError(ErrorEvent e)
        {
            // Only the first error moves the service to Failed; later errors are reported and do
            // not replace the stored one.
            if (State is not Failed)
                SetState(new Failed(e.Error));
            else
                ReportUnhandledEvent(e);
        }

        private async void InitializeWork()
        {
            try
            {
                // Manifest is assigned before the override runs, so InitializeOverride can already
                // use it.
                Manifest = await Scheme.GetManifest();
                await InitializeOverride();
                // The state change goes through the event queue, not a direct SetState call from
                // this async continuation.
                QueueEvent(new InitializedEvent());
            }
            catch (Exception ex)
            {
                Warning(true, $"W5062-11: VX service initialization error [{ex.GetType().Name}]:", ex);
                // Any failure in fetching the manifest or in the override ends in Failed, which
                // completes every waiter with this exception.
                QueueEvent(new ErrorEvent(ex));
            }
        }


        /// <summary>
        /// Provides any post-construction overridable initialization logic.
        /// </summary>
        /// <returns>An awaitable object.</returns>
        protected virtual Task InitializeOverride() => Task.FromResult(0);

        /// <summary>
        /// Registers this service with the scheme, retrying until it succeeds or times out.
        /// </summary>
        /// <returns>The disposition given by the scheme, or unknown on timeout.</returns>
        protected async Task<ServiceDisposition> ServiceRegistration()
        {
            // The deadline is only checked at the start of each attempt, so a call already in
            // progress can run past the 10 seconds.
            var timeout = Task.Delay(TimeSpan.FromSeconds(10));
            var result = ServiceDisposition.Unknown;
            var retry = 0;

            // If each attempt fails immediately, the 1-second pause allows about ten attempts
            // before the loop ends and Unknown is returned.
            while (!timeout.IsCompleted)
            {
                try
                {
                    Trace(true, $"M5085-14: VX service {GetKeyID20()} registration ...");
                    // Any disposition other than Unknown counts as an answer and ends the loop,
                    // whatever its value.
                    var response = await Scheme.RegisterService(Credential, Kind);
                    if (response.Disposition != ServiceDisposition.Unknown)
                    {
                        result = response.Disposition;
                        break;
                    }

                    // An Unknown disposition is turned into an exception, carrying the scheme's
                    // error when there is one, so it takes the same warn-and-wait path as a thrown
                    // call.
                    if (response.Error is Exception error)
                        throw new ApplicationException("E5085-17: VX service registration failed:", error);

                    throw new ApplicationException("E5085-18: VX service registration unsuccessful.");
                }
                catch (Exception ex)
                {
                    Warning(true, $"W5085-12: VX service registration failed [{ex.GetType().Name}]:", ex);
                    // The pause spaces out retries so a failing scheme is not called in a tight
                    // loop.
                    await Task.Delay(1000);
                }

                retry++;
            }

            return result;
        }

        #endregion

        #region Nested Types
        protected class Initializing : StateBase
        {
        }

        protected class Ready : StateBase
        {
        }

        protected class Failed : StateBase
        {
            public Exception? Error { get; }

            public Failed(Exception? error)
            {
                Error = error;
            }
        }

        protected class StartEvent : WaitableEventTaskBase<int>
        {
        }

        protected class InitializedEvent : EventBase
        {
        }

        protected class ErrorEvent : EventBase
        {
            public Exception? Error { get; }

            public ErrorEvent(Exception? error)
            {
                Error = error;
            }
        }
        #endregion
    }
}
