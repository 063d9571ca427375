/*
 * Builds a client node that connects over a network adapter, looks up a named service, and keeps
 * that service's binding status up to date through a state machine. VxClientFactory.CreateClient
 * reads the service name and endpoints from the scheme manager and binds an adapter to each
 * endpoint. It then creates a VxClientNode and waits for the node's first status. The node reacts
 * to queued events and moves through Lookup, Connecting, Ready, Refreshing, Failed and Polling;
 * its async work posts results back as events instead of changing state itself. MinterProxy sends
 * join, melt and mint requests through the node's Transact to one service address, and
 * CubeAttachmentSigner builds a signer from a credential's X509 certificate.
 */
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Sockets;
using Common;
using System;
using System.Threading.Tasks;
using MIBEVIA.Converters;
using MIBEVIA.Data.Network;
using MIBEVIA.Messages;
using MIBEVIA.Messages.Abstract;
using MIBEVIA.Network.Client;
using MIBEVIA.Serialization;

namespace MIBEVIA.Network
{
    public static class VxClientFactory
    {
        /// <summary>
        /// Evaluated on every access, so turning the trace flag on or off changes the output of
        /// later calls.
        /// </summary>
        public static bool Verbose { get => ClassTrace.IsTraceEnabled(typeof(VxClientFactory)); }
        private static void Trace(bool condition, string message, params object[] data)
        {
            // A log entry is only built and submitted when the condition holds; the header pads
            // the class name to 30 characters.
            if (condition) Log.Create(LogSeverity.network).WithHeader("[{0,-30}] {1}", nameof(VxClientFactory), message).WithData(data).Submit();
        }

        /// <summary>
        /// With noconnect no endpoints are bound and no connection wait happens. With nofailonwait
        /// a failed wait is ignored and node creation goes on. When no adapter is passed, one is
        /// created and started here.
        /// </summary>
        public static async Task<VxClientNode> CreateClient(ISchemeManager scheme, INetworkAdapter adapter=null, bool noconnect = false, bool nofailonwait=false)
        {
            int connectcount = 0;
            // The manifest is read before any adapter is created, so a missing service name throws
            // with nothing to dispose.
            string servicename = (await scheme.GetManifest()).CubeNetServiceName;
            if (String.IsNullOrEmpty(servicename)) throw new ArgumentException("E5066-15: CUBE.NET service-name required.");
            // Records whether the adapter was created here, so that a failed wait disposes only an
            // adapter this method owns.
            var ownadapter = adapter == null;
            if (adapter == null)
            {
                adapter = new InternetNetworkAdapter();
                adapter.Start();
            }
            if (!noconnect)
            {
                Trace(Verbose, "M5067-05: using network address " + adapter.LocalAddress + " (client).");
                foreach (string epuri in await scheme.GetEndpoints())
                {
                    string endpoint = await NetworkConverter.ConvertEndpointURI(epuri, true);
                    // Endpoint URIs that convert to null are skipped and do not count as
                    // connections.
                    if (endpoint != null)
                    {
                        Trace(Verbose, "M5066-11: connecting to " + epuri.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " (" + endpoint + ") ...");
                        adapter.Bind(endpoint, BindAction.Connect);
                        connectcount++;
                    }
                }
                // Having no usable endpoints only logs a warning; the wait below still runs.
                if (connectcount == 0) Log.Warning("E5066-16: MIBEVIA client CUBE network endpoints unavailable.");
                try
                {
                    // The wait limit of 10.0 is passed to the adapter; a failure is rethrown with
                    // its stack trace preserved unless nofailonwait is set.
                    await adapter.WaitForConnections(10.0, null);
                }
                catch (Exception x)
                {
                    if (!nofailonwait)
                    {
                        if (ownadapter) adapter.Dispose();
                        throw x.PreserveStackTrace();
                    }
                }
            }
            Trace(Verbose, "M5079-13: create client node ...");
            var result = new VxClientNode(scheme, adapter);
            // The node is set to dispose the adapter when it closes, whether the adapter was
            // created here or supplied by the caller.
            result.DisposeAdapterOnClose = true;
            result.ServiceName = servicename;
            Trace(Verbose, "M5066-11: client " + result.Address + " connecting ...");
            // Connect queues a status inquiry. A connect task that ends with an error still counts
            // as completed, so the node is returned and its Error holds the failure. Only a task
            // still running after 7000 ms disposes the node and throws.
            Task connect = result.Connect(false);
            await Task.WhenAny(Task.Delay(7000), connect);
            if (!connect.IsCompleted) { result.Dispose(); throw new ApplicationException("E5070-14: MIBEVIA client connection timeout."); }
            Trace(Verbose, "M5066-11: client [" + (result?.ToString()) + "] ready.");
            return result;
        }
    }

    /// <summary>
    /// Each event is handled by a ProcessX method that checks the current state and may call
    /// SetState. State entry starts lookup or connect work, or completes parked status inquiries
    /// and sets the next timer.
    /// </summary>
    public class VxClientNode : AuthenticatedClient
    {
        protected class Lookup : StateBase {} 
        /// <summary>
        /// Derives from Ready, so IsReady stays true and every `is Ready` test matches while a
        /// refresh runs.
        /// </summary>
        protected class Refreshing : Ready { }
        protected class Failed : StateBase { public Exception Error { get; } public Failed(Exception error) { Error = error; } }
        /// <summary>
        /// Derives from Failed, so Error stays visible during a poll; Previous is the Failed state
        /// to go back to if the poll finds the services still unavailable.
        /// </summary>
        protected class Polling : Failed { public Failed Previous { get; } public Polling(Failed previous) : base(previous.Error) { Previous = previous; } }

        /// <summary>
        /// Last binding status received while connecting, refreshing or polling; it is read only
        /// through GetCurrentStatus.
        /// </summary>
        private ClientBindingStatus _status;
        /// <summary>
        /// Holds status inquiries that arrive during Lookup or Connecting until the node enters
        /// Ready or Failed.
        /// </summary>
        private readonly WaitableEventQueue<WaitableEvent> _readywaiters;
        public Exception Error => (State as Failed)?.Error;
        public bool IsReady => State is Ready;
        private TimerScheduler Scheduler => TimerScheduler.Instance;
        public ISchemeManager Scheme { get; }
        /// <summary>
        /// Used by ScheduleRefresh when no interval is given: 60 after entering Ready, 20 after
        /// entering Failed.
        /// </summary>
        private double RefreshInterval => 60.0;
        private double PollingInterval => 20.0;
        public string SchemeURI => Scheme.SchemeURI;
        private MessageSerializer Serializer { get; }
        private ClientServiceManager Services { get; }
        public event EventHandler StateChanged;
        public VxClientNode(ISchemeManager scheme, INetworkAdapter adapter, NetworkAddress address = null)
            : base(adapter, address)
        {
            Scheme = scheme ?? throw new ArgumentNullException(nameof(scheme));
            _readywaiters = new WaitableEventQueue<WaitableEvent>();
            Services = new ClientServiceManager(this);
            Serializer = new MessageSerializer();
            AddHandler<StatusInquiryEvent>(ProcessStatusInquiry);
            AddHandler<LookupCompleteEvent>(ProcessLookupComplete);
            AddHandler<BindingStatusEvent>(ProcessBindingStatus);
            AddHandler<AdapterRoutingChangeEvent>(ProcessAdapterRoutingChange);
            AddHandler<TimerEvent>(ProcessTimer);
            AddHandler<ErrorEvent>(ProcessError);
            // Routing changes are turned into queued events, so they are handled in the same way
            // as every other event.
            Adapter.RoutingChange += OnAdapterRoutingChange;
        }

        protected bool ShowWarnings => ClassTrace.IsTraceEnabled(typeof(Diagnostics.VxClientNodeWarningsTraceFlag));

        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(Diagnostics.VxClientNodeEventsTraceFlag));

        protected override bool ShowState => ClassTrace.IsTraceEnabled(typeof(Diagnostics.VxClientNodeStateTraceFlag));

        public override bool ShowIO => base.ShowIO || ClassTrace.IsTraceEnabled(typeof(Diagnostics.VxClientNodeIOTraceFlag));

        protected override void Dispose(bool disposing)
        {
            // Services is disposed before the base node.
            Services?.Dispose();
            base.Dispose(disposing);
        }

        public override Task Connect(bool forcelookup = false)
        {
            // The forcelookup argument is ignored; connecting is just the first status inquiry,
            // which moves the node out of Initial.
            return GetBindingStatus();
        }
        public Task<ClientBindingStatus> GetBindingStatus()
        {
            var ev = QueueEvent(new StatusInquiryEvent());
            return ev.Task;
        }
        public ISchemeService GetSchemeService()
        {
            return Services;
        }
        /// <summary>
        /// Serializes the request to memory, sends it to the service address and reads back a
        /// ServiceResponse. An R is returned, an ErrorIndication becomes an ApplicationException
        /// with the parsed message, and any other response throws NotSupportedException. The
        /// response stream is disposed even when a throw happens.
        /// </summary>
        public async Task<R> Transact<Q,R>(Q request, NetworkAddress serviceaddress=null)
            where Q:ServiceRequest
            where R : ServiceResponse
        {
            System.IO.Stream output = null;
            using (var input = new System.IO.MemoryStream())
            {
                try
                {
                    Serializer.SerializeToStream(input, request);
                    // Serializing leaves the stream at its end; without this rewind TransactStream
                    // would read nothing.
                    input.Position = 0;
                    output = await TransactStream(input, serviceaddress);
                    var response = Serializer.DeserializeFromStream<ServiceResponse>(output);
                    if (response is R ok) return ok;   
                    if (response is ErrorIndication error) throw new ApplicationException("E5061-30: transaction with " + serviceaddress + " failed with error indication:").ParseSummaryErrorMessage(error.ErrorMessage);
                    throw new NotSupportedException("E5061-29: unexpected response [" + response + "].");
                }
                finally
                {
                    output?.Dispose();
                }
            }
        }

        /// <summary>
        /// Refreshing is tested before Ready and Polling before Failed because they are subclasses;
        /// swapping the order would treat a refresh or a poll as settled. Only plain Failed or
        /// Ready settles: parked inquiries are completed with the error or with success, the next
        /// timer is set, and StateChanged is raised.
        /// </summary>
        protected override void OnEnterState(StateBase snew)
        {
            bool settled = false;

            base.OnEnterState(snew);
            if (snew is Lookup)
            {
                LookupWork();
            }
            else if (snew is Connecting)
            {
                ConnectWork();
            }
            else if (snew is Refreshing) { }
            else if (snew is Polling) { }
            else if (snew is Failed failed)
            {
                settled = true;
                _readywaiters.Complete(failed.Error);
                ScheduleRefresh();
            }
            else if (snew is Ready)
            {
                settled = true;
                _readywaiters.Complete(null);
                ScheduleRefresh();
            }
            if (settled) TriggerStateChanged();
        }

        protected override void OnExitState(StateBase sold)
        {
            base.OnExitState(sold);
            // Any pending timeout is cancelled on every exit, so a timer set for one state never
            // fires in the next one; entering a settled state sets a new timer.
            Scheduler.CancelTimeout(this);
        }
        private void ScheduleRefresh(double interval = 0)
        {
            // An interval of 0 picks by state: Failed, Polling included, gives 20, anything else
            // gives 60. A routing change passes 1 to bring the next check forward.
            if (0 == interval) interval = (State is Failed) ? PollingInterval : RefreshInterval;
            // The callback only queues a TimerEvent, so the timer work runs through ProcessTimer
            // like any other event.
            Scheduler.SetTimeout(this, interval, () => QueueEvent(new TimerEvent()));
        }
        private void TriggerStateChanged()
        {
            StateChanged?.Invoke(this, null);
        }
        protected override void OnConnectionReady()
        {
            // The first status inquiry is queued as soon as the connection is ready, even if no
            // caller asked; its result is not awaited.
            QueueEvent(new StatusInquiryEvent());
        }
        private void ProcessStatusInquiry(StatusInquiryEvent e)
        {
            bool pending = false;
            Exception ex = null;
            try
            {
                // Initial moves to Lookup first, which starts LookupWork, so the same inquiry then
                // falls into the Lookup branch. Example: the first Connect goes from Initial to
                // Lookup, gets parked, and completes once the node reaches Ready or Failed.
                if (State is Initial)
                {
                    SetState(new Lookup());
                }
                if (State is Lookup)
                {
                    pending = _readywaiters.Enqueue(e);
                }
                else if (State is Connecting)
                {
                    pending = _readywaiters.Enqueue(e);
                }
                else if (State is Ready)
                {
                    // Ready, Refreshing included, answers at once with a copy of the last status.
                    e.Result = GetCurrentStatus();
                }
                else if (State is Failed failed)
                {
                    ex = failed.Error ?? new ApplicationException("E5080-11: unknown error.");
                }
                else throw new InvalidOperationException("E5061-18: status unavailable in state [" + State + "].");
            }
            catch (Exception x)
            {
                ex = x;
            }
            // Inquiries that were not parked complete here: with the status, with the stored
            // error, or with the exception from an unexpected state.
            if (!pending) e.Complete(ex);
        }
        private void ProcessLookupComplete(LookupCompleteEvent e)
        {
            try
            {
                // Endpoints are registered in every state, so lookups done during a refresh or a
                // poll also update the services.
                Services.RegisterEndpoints(e.Found.Endpoints);
                if (State is Lookup)
                {
                    // Entering Connecting starts ConnectWork, which later posts a
                    // BindingStatusEvent.
                    SetState(new Connecting());
                }
                else if (State is Refreshing) { }
                else if (State is Failed) { }
                else ReportUnhandledEvent(e);
            }
            catch (Exception x)
            {
                // Any failure goes through the error event, which moves the node to Failed.
                QueueEvent(new ErrorEvent(x));
            }
        }
        private void ProcessBindingStatus(BindingStatusEvent e)
        {
            if (State is Connecting)
            {
                _status = e.BS;
                if (e.BS.IsAvailable)
                {
                    SetState(new Ready());
                }
                else
                {
                    var err = new ApplicationException("E5061-25: scheme services unavailable.", e.BS.Errors.CombineToOne());
                    // Logged whether or not the warnings trace flag is on.
                    Warning(true, "E5061-25: scheme services unavailable, fail:", err, e.BS.ToDebugString());
                    SetState(new Failed(err));
                }
            }
            else if (State is Polling polling)
            {
                _status = e.BS;
                if (_status.IsAvailable)
                {
                    SetState(new Ready());
                }
                else
                {
                    // Returns to the same Failed object, so Error is unchanged, and sets the next
                    // poll.
                    SetState(polling.Previous);
                    ScheduleRefresh(0);
                }
            }
            else if (State is Refreshing)
            {
                _status = e.BS;
                if (e.BS.IsAvailable)
                {
                    SetState(new Ready());
                }
                else
                {
                    SetState(new Failed(new ApplicationException("E5376-01: scheme services unavailable after refresh.", e.BS.Errors.CombineToOne())));
                }
            }
            else if (State is Ready) { }
            else ReportUnhandledEvent(e);
        }
        private void ProcessAdapterRoutingChange(AdapterRoutingChangeEvent e)
        {
            // Only settled states react; Polling and Refreshing are left out because a refresh is
            // already running.
            if (State is Failed && !(State is Polling))
            {
                ScheduleRefresh(1);
            }
            else if (State is Ready && !(State is Refreshing))
            {
                ScheduleRefresh(1);
            }
        }
        /// <summary>
        /// Ready becomes Refreshing and Failed becomes Polling, which wraps that Failed state; both
        /// run the same RefreshWork.
        /// </summary>
        private void ProcessTimer(TimerEvent e)
        {
            if (State is Ready)
            {
                SetState(new Refreshing());
                RefreshWork();
            }
            else if (State is Failed failed)
            {
                SetState(new Polling(failed));
                RefreshWork();
            }
            else ReportUnhandledEvent(e);
        }
        private void ProcessError(ErrorEvent e)
        {
            // A failed poll makes a new Failed state with the new error, which again completes
            // waiters and sets a 20 interval.
            if (State is Polling)
            {
                SetState(new Failed(e.Error));
            }
            else if (State is Failed) 
            {
                // A plain Failed state ignores further errors apart from reporting them.
                ReportUnhandledEvent(e);
            }
            else
            {
                SetState(new Failed(e.Error));
            }
        }
        private async Task<ServiceLookupResult> LookupTask()
        {
            // Looks up ServiceName with a depth of 1.
            var ps = new ServiceLookupParameters();
            ps.ServiceName = ServiceName;
            ps.Depth = 1;
            return await ServiceLookup(ps);
        }
        /// <summary>
        /// async void: every exception is caught and queued as an ErrorEvent, so none leaves this
        /// method.
        /// </summary>
        private async void LookupWork()
        {
            try
            {
                var found = await LookupTask();
                QueueEvent(new LookupCompleteEvent(found));
            }
            catch (Exception x)
            {
                QueueEvent(new ErrorEvent(x));
            }
        }
        private async void ConnectWork()
        {
            try
            {
                // The initial connect passes false to WaitReady, while a refresh passes true.
                var bindingstatus = await Services.WaitReady(false);
                QueueEvent(new BindingStatusEvent(bindingstatus));
            }
            catch (Exception x)
            {
                QueueEvent(new ErrorEvent(x));
            }
        }
        private ClientBindingStatus GetCurrentStatus()
        {
            // Returns a copy made by Clone, or null if no binding status has been recorded yet.
            return _status?.Clone();
        }
        /// <summary>
        /// Reads the endpoints again and discards them, repeats the lookup, posts it, then waits
        /// for the services and posts the binding status. Any failure logs a warning when the
        /// warnings flag is on and queues an ErrorEvent.
        /// </summary>
        private async void RefreshWork()
        {
            try
            {
                Trace(Verbose, LogSeverity.debug, "R5098-10: refresh manifest ...");
                await Scheme.GetEndpoints();
                Trace(Verbose, LogSeverity.debug, "R5098-10: refresh service lookup ...");
                var found = await LookupTask();
                QueueEvent(new LookupCompleteEvent(found));
                Trace(Verbose, LogSeverity.debug, "R5098-10: refresh services ...");
                var bindingstatus = await Services.WaitReady(true);
                QueueEvent(new BindingStatusEvent(bindingstatus));
            }
            catch (Exception x)
            {
                Warning(ShowWarnings, "W5099-03: MIBEVIA proxy refresh work failed:", x);
                QueueEvent(new ErrorEvent(x));
            }
        }
        private void OnAdapterRoutingChange(object sender, EventArgs e)
        {
            QueueEvent(new AdapterRoutingChangeEvent());
        }

        /// <summary>
        /// Waitable event whose task yields the ClientBindingStatus returned by GetBindingStatus.
        /// </summary>
        private class StatusInquiryEvent : WaitableEventTaskBase<ClientBindingStatus> 
        {
        }
        private class AdapterRoutingChangeEvent : EventBase
        {
        }
        private class LookupCompleteEvent : EventBase
        {
            public ServiceLookupResult Found { get; }
            public LookupCompleteEvent(ServiceLookupResult found)
            {
                Found = found;
            }
        }
        private class BindingStatusEvent : EventBase
        {
            public ClientBindingStatus BS { get; }  
            public BindingStatusEvent(ClientBindingStatus bs)
            {
                BS = bs;
            }
        }
        private class TimerEvent : EventBase
        {
        }
        private class ErrorEvent : EventBase
        {
            public Exception Error { get; }
            public ErrorEvent(Exception error)
            {
                Error = error;
            }
        }
    }

}

namespace MIBEVIA.Network.Services
{
    using BRIVOTEC.Network;
    using CUBE4265.Security;
    using System.Threading.Tasks;
    using MIBEVIA.Data;
    using MIBEVIA.Messages;
    using MIBEVIA.Messages.Abstract;
    using MIBEVIA.Network.Client;
    using MIBEVIA.Security;
    using MIBEVIA.Services;

    /// <summary>
    /// Tied to one service address; each call fixes its response type and goes through the node's
    /// Transact.
    /// </summary>
    internal class MinterProxy : IMinterService
    {
        private ClientServiceManager Manager { get; }
        public NetworkAddress ServiceAddress { get; }
        public MinterProxy(ClientServiceManager manager, NetworkAddress sa)
        {
            Manager = manager;
            ServiceAddress = sa;
        }
        public Task<JoinResponse> Join(JoinRequest request)
        {
            return Transact<JoinRequest, JoinResponse>(request);
        }
        public Task<MeltResponse> Melt(MeltRequest request)
        {
            return Transact<MeltRequest, MeltResponse>(request);
        }
        public Task<MintResponse> Mint(MintRequest request)
        {
            return Transact<MintRequest, MintResponse>(request);
        }
        public async Task<R> Transact<Q,R>(Q request)
            where Q:ServiceRequest
            where R : ServiceResponse
        {
            return await Manager.Node.Transact<Q,R>(request, ServiceAddress);
        }
    }

    internal class CubeAttachmentSigner : X509AttachmentSigner
    {
        /// <summary>
        /// A credential that does not implement ICredentialX509 throws InvalidCastException here,
        /// before the base signer is built.
        /// </summary>
        public CubeAttachmentSigner(ICredential credential)
            : base(((ICredentialX509)credential).Certificate)
        {
        }
    }


}
