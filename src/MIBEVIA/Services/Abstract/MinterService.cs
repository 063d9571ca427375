/*
 * Base for minter services that turns JOIN, MINT and MELT requests into queued events and runs
 * them against the service state machine inherited from ServiceBase. A request that arrives before
 * the service is ready starts initialization and waits in the shared init queue until the service
 * becomes Ready or Failed. Once Ready, each event runs its work method, which creates a per-call
 * MinterContext, awaits the subclass override and completes the event with either the filled
 * response or the error. Disposing the context before completing the event writes the context log
 * first.
 */
namespace MIBEVIA.Services.Abstract
{
    using Common;
    using Common.Stateful;
    using MIBEVIA.Converters;
    using MIBEVIA.Data;
    using MIBEVIA.Data.Abstract;
    using MIBEVIA.Data.Network;
    using MIBEVIA.Exceptions;
    using MIBEVIA.Messages;
    using MIBEVIA.Schemes;
    using MIBEVIA.Security;

    /// <summary>
    /// The minter service abstract base class.
    /// </summary>
    public abstract class MinterService : ServiceBase, IMinterService
    {
        /// <summary>
        /// Queued event that carries a JOIN request and is completed with its response or an error;
        /// MintEvent and MeltEvent follow the same pattern.
        /// </summary>
        protected class JoinEvent : WaitableEventTaskBase<JoinRequest, JoinResponse>
        {
            public JoinEvent(JoinRequest parameters)
                : base(parameters)
            {
            }
        }

        protected class MintEvent : WaitableEventTaskBase<MintRequest, MintResponse>
        {
            public MintEvent(MintRequest parameters)
                : base(parameters)
            {
            }
        }

        protected class MeltEvent : WaitableEventTaskBase<MeltRequest, MeltResponse>
        {
            public MeltEvent(MeltRequest parameters)
                : base(parameters)
            {
            }
        }

        /// <summary>
        /// Per-call context that adds minter signing on top of the account data resolved by
        /// ServiceContext.
        /// </summary>
        protected class MinterContext : ServiceContext
        {
            public MinterService Service { get; }

            /// <summary>
            /// Lazily fixed on first read, so every signature computed in one context shares the
            /// same timestamp.
            /// </summary>
            public DateTime Timestamp
            {
                get { return _timestamp.Value; }
            }

            public MinterContext(MinterService service, string method)
                : base(service, method)
            {
                Service = service;
            }

            /// <summary>
            /// Signs the block key, the service scheme, the context timestamp and the optional
            /// voucher digest with the service's own credential, producing a signature of the
            /// requested kind.
            /// </summary>
            public Signature ComputeMinterSignature(byte[] blockkey, SignatureKind kind, byte[]? digestofvouchers = null)
            {
                return new SignatureFormatter()
                    .WithBlockKey(blockkey)
                    .WithScheme(Service.Scheme)
                    .WithTimestamp(Timestamp)
                    .WithDigestOfVouchers(digestofvouchers)
                    .ComputeSignature(Service.Credential, kind);
            }

            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MinterService"/> class.
        /// </summary>
        /// <inheritdoc/>
        public MinterService()
        {

            // Each handler runs through ProcessAction, so the work method is only called once the
            // service state is Ready.
            AddHandler<JoinEvent>(e => ProcessAction(e, JoinWork));
            AddHandler<MintEvent>(e => ProcessAction(e, MintWork));
            AddHandler<MeltEvent>(e => ProcessAction(e, MeltWork));
        }

        #region Overridables
        /// <summary>
        /// Performs the service specific JOIN logic.
        /// </summary>
        protected abstract Task JoinOverride(MinterContext context, JoinRequest request, JoinResponse response);

        /// <summary>
        /// Performs the service specific MINT logic.
        /// </summary>
        protected abstract Task MintOverride(MinterContext context, MintRequest request, MintResponse response);

        /// <summary>
        /// Performs the service specific MELT logic.
        /// </summary>
        protected abstract Task MeltOverride(MinterContext context, MeltRequest request, MeltResponse response);
        #endregion

        #region Asynchronous methods
        /// <summary>
        /// Returns the event's task, which finishes when JoinWork completes the event or when
        /// ProcessAction rejects it; Melt and Mint work the same way.
        /// </summary>
        public Task<JoinResponse> Join(JoinRequest request)
        {
            return QueueEvent(new JoinEvent(request)).Task;
        }

        public Task<MeltResponse> Melt(MeltRequest request)
        {
            return QueueEvent(new MeltEvent(request)).Task;
        }

        public Task<MintResponse> Mint(MintRequest request)
        {
            return QueueEvent(new MintEvent(request)).Task;
        }

        #endregion

        #region Event handlers
        /// <summary>
        /// General conditional event processor.
        /// </summary>
        private void ProcessAction<E>(E e, Action<E> action) where E : WaitableEvent
        {
            // Tracks whether someone else now owns completing the event; if not, it is completed
            // here with the error, or with no error.
            var queued = false;
            Exception? error = null;
            try
            {
                // The first request also starts initialization; entering Initializing runs
                // InitializeWork.
                if (State is Initial)
                    SetState(new Initializing());

                // While initializing, the event waits in the shared queue; ServiceBase requeues it
                // on Ready, so it comes back through here, or completes it with the failure error
                // on Failed. If Enqueue returns false, the event is completed right away below.
                if (State is Initializing)
                    queued = _initwaiters.Enqueue(e);
                else if (State is Ready)
                {
                    // The work method completes the event itself, so it counts as queued even
                    // though it returns at its first await.
                    action(e);
                    queued = true;
                }
                else
                    throw new InvalidOperationException($"E5062-09: cannot [{e}] in state [{State}].");
            }
            catch (Exception ex)
            {
                error = ex;
            }

            // This covers the Initial-to-queued failure path, the rejected-state exception, and an
            // Enqueue that returned false.
            if (!queued)
                e.Complete(error);
        }

        /// <summary>
        /// Async void keeps the event loop unblocked; every exception is caught, so the event is
        /// always completed exactly once here.
        /// </summary>
        private async void JoinWork(JoinEvent e)
        {
            Exception? error = null;
            var request = e.Parameters;
            var response = new JoinResponse
            {

            };
            var context = CreateContext("JOIN");
            try
            {
                await JoinOverride(context, request, response);
                // Result is only set when the override finishes without throwing; on failure,
                // callers see the error instead.
                e.Result = response;
            }
            catch (Exception ex)
            {
                Warning(true, $"W5062-10: VX minter JOIN failed: {ex.Message}", ex);
                error = ex;
            }
            finally
            {
                // Disposal logs the context's method, error and report, and this happens before
                // the caller's task completes.
                context.Dispose();
            }

            e.Complete(error);
        }

        /// <summary>
        /// Same flow as JoinWork for MINT, with its own warning code.
        /// </summary>
        private async void MintWork(MintEvent e)
        {
            Exception? error = null;
            var context = CreateContext("MINT");
            var response = new MintResponse
            {

            };
            try
            {
                await MintOverride(context, e.Parameters, response);
                e.Result = response;
            }
            catch (Exception ex)
            {
                Warning(true, $"W5063-26: VX minter MINT failed: {ex.Message}", ex);
                error = ex;
            }
            finally
            {
                context.Dispose();
            }

            e.Complete(error);
        }

        /// <summary>
        /// Same flow as JoinWork for MELT, with its own warning code.
        /// </summary>
        private async void MeltWork(MeltEvent e)
        {
            Exception? error = null;
            var context = CreateContext("MELT");
            MeltResponse response = new()
            {

            };
            try
            {
                await MeltOverride(context, e.Parameters, response);
                e.Result = response;
            }
            catch (Exception ex)
            {
                Warning(true, $"W5065-04: VX minter MELT failed: {ex.Message}", ex);
                error = ex;
            }
            finally
            {
                context.Dispose();
            }

            e.Complete(error);
        }
        #endregion

        #region Utility and helper methods
        /// <summary>
        /// The method name is passed to the context and is recorded in the context log when the
        /// context is disposed.
        /// </summary>
        protected MinterContext CreateContext(string method) => new MinterContext(this, method);

        /// <summary>
        /// Builds a block with a single manifest record for the account named by the context's
        /// account signature, so the context's signatures must be set first. When items is null,
        /// ManifestItems is null, not an empty list.
        /// </summary>
        protected Block BuildFirstBlock(MinterContext context, IEnumerable<ManifestItem>? items)
        {
            var manifest = new ManifestRecord()
            {
                PublicKey = context.AccountCredential.GetCredentialData(),
                AccountSelector = context.AccountSelector,
                ManifestItems = items?.ToList()!
            };
            var block = new Block();
            block.WithRecord(manifest);
            return block;
        }
        #endregion
    }
}
