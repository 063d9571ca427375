/*
 * Tracks one remote service from a client node as an event-driven state machine: Initial,
 * Connecting, Connected, Refreshing and Failed. Connect queues a ConnectEvent; entering Connecting
 * or Refreshing runs ConnectWork, which sends a ServiceStatusRequest through the node and queues
 * either a ConnectCompletedEvent with the reply or an ErrorEvent. The completed event stores the
 * reply as LastStatus, resets the lazily built credential and enters Connected, while an error
 * enters Failed. Connect callers wait in a shared queue that is completed with no error on
 * entering Connected and with the failure on entering Failed. Kind, IsMinter and IsValidator all
 * read LastStatus.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Common;
using Common.Stateful;
using MIBEVIA.Converters;
using MIBEVIA.Data.Network;
using MIBEVIA.Diagnostics;
using MIBEVIA.Messages;
using MIBEVIA.Security;

namespace MIBEVIA.Network.Client
    {
    internal class ClientServiceProxy : StatefulObject
        {
        /// <summary>
        /// Rebuilt by InvalidateCredential so the next read derives the credential from the current
        /// LastStatus.
        /// </summary>
        private Lazy<ICredential> _credential;
        /// <summary>
        /// Pending ConnectEvents waiting for the outcome of the running status inquiry.
        /// </summary>
        private readonly WaitableEventQueue<WaitableEvent> _readywaiters;
        protected virtual string ApplicationProtocol => "MIBEVIA";
        public ICredential Credential => _credential.Value;
        public Exception Error => (State as Failed)?.Error;
        public int ID { get; }
        /// <summary>
        /// A proxy is made with its connect already queued, so Initial counts as connecting.
        /// </summary>
        public bool IsConnecting => State is Connecting || State is Initial;
        /// <summary>
        /// Kind is a flag set, so a service reporting minter and validator together makes both
        /// IsMinter and IsValidator true.
        /// </summary>
        public bool IsMinter => (Kind & ServiceKind.minter) != 0;
        public bool IsValidator => (Kind & ServiceKind.validator) != 0;
        public bool IsConnected => State is Connected;
        public ServiceKind Kind => LastStatus?.Kind ?? ServiceKind.unspecified;
        public ServiceStatusResponse LastStatus { get; private set; }
        public VxClientNode Node { get; }
        public BRIVOTEC.Network.NetworkAddress ServiceAddress { get; }

        public ClientServiceProxy(VxClientNode node, BRIVOTEC.Network.NetworkAddress serviceaddress)
            {
            Node = node;
            ServiceAddress = serviceaddress;
            ID = ObjectNumberFactory.GetNextID();
            _readywaiters = new WaitableEventQueue<WaitableEvent>();
            InvalidateCredential();
            AddHandler<ConnectEvent>(ProcessConnect);
            AddHandler<ConnectCompletedEvent>(ProcessConnectCompleted);
            AddHandler<ErrorEvent>(ProcessError);
            }

        public override string ToString()
            => base.ToString() + "(" + ID + ")";

        protected bool ShowVerbose => ClassTrace.IsTraceEnabled(typeof(VxClientServiceTraceFlag));
        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(VxClientProxyEventsTraceFlag));

        public string DebugState => State.ToString();


        /// <summary>
        /// Reports event code 0 on success or Error on failure, with protocol, address and remote
        /// key identifier, and returns the monitor's answer.
        /// </summary>
        protected bool ReportCommunication(Exception error = null)
            {
            var ec = error == null ? 0 : Communication.Monitoring.CommunicationMonitorEventCode.Error;
            var ap = ApplicationProtocol;
            var sa = ServiceAddress.ToString();
            var dg = Credential?.KeyIdentifier?.To20String();
            return Communication.Monitoring.CommunicationMonitor.Report(ec, ap, sa, dg, error);
            }

        private void InvalidateCredential()
            => _credential = new Lazy<ICredential>(ValidateCredential);

        /// <summary>
        /// Returns null when there is no status or it carries no credential data; otherwise builds
        /// the credential and traces its key identifier.
        /// </summary>
        private ICredential ValidateCredential()
            {
            ICredential credential = null;
            var status = LastStatus;
            if (status != null)
                {
                var raw = status.Credential;
                if (raw != null)
                    {
                    credential = raw.GetCredential();
                    Trace(ShowVerbose, "M5062-44: service " + ServiceAddress + " remote credential " + credential.KeyIdentifier.To20String());
                    }
                }
            return credential;
            }


        public Task Connect(bool refresh = false)
            => QueueEvent(new ConnectEvent(refresh)).Task;

        protected override void OnEnterState(StateBase snew)
            {
            base.OnEnterState(snew);
            // Entering Connecting starts the status inquiry; its outcome arrives later as a queued
            // event.
            if (snew is Connecting)
                ConnectWork();
            else
                {
                // On Failed every queued waiter is completed with the failure's error.
                var failed = State as Failed;
                if (failed != null)
                    _readywaiters.Complete(failed.Error, null);
                else
                    {
                    // Refreshing is checked before Connected because Refreshing derives from
                    // Connected; otherwise entering Refreshing would release the waiters before
                    // the new status arrives.
                    if (State is Refreshing)
                        ConnectWork();
                    else
                        {
                        var connected = State is Connected;
                        if (connected)
                            {
                            // Reading Credential builds the lazy value, and traces its key
                            // identifier, before the waiters are released.
                            var credential = Credential;
                            _readywaiters.Complete(null, null);
                            }
                        }
                    }
                }
            }

        /// <summary>
        /// Initial and Failed both move to Connecting, so a Connect after a failure retries.
        /// </summary>
        private void ProcessConnect(ConnectEvent e)
            {
            var success = false;
            Exception exception = null;
            try
                {
                if (State is Initial)
                    SetState(new Connecting());
                else if (State is Failed)
                    SetState(new Connecting());

                // While Connecting the event joins the waiters; in Connected it completes at once
                // unless refresh was requested, which enters Refreshing and waits.
                if (State is Connecting)
                    success = _readywaiters.Enqueue(e);
                else if (State is Connected)
                    {
                    if (e.Refresh)
                        {
                        SetState(new Refreshing());
                        success = _readywaiters.Enqueue(e);
                        }
                    }
                else
                    throw new InvalidOperationException("E5061-21: cannot connect in state [" + State + "].");
                }
            catch (Exception ex)
                { exception = ex; }

            // An event not queued as a waiter is completed here, with null when already connected
            // or with the caught exception.
            if (!success)
                e.Complete(exception);
            }

        private void ProcessConnectCompleted(ConnectCompletedEvent e)
            {
            if (State is Connecting)
                {
                // Status is stored, and the credential taken anew from it, before entering
                // Connected so the credential read on entering that state sees it.
                LastStatus = e.Response;
                InvalidateCredential();
                SetState(new Connected());
                }
            else if (State is Refreshing)
                {
                LastStatus = e.Response;
                InvalidateCredential();
                SetState(new Connected());
                }
            else
                ReportUnhandledEvent(e);
            }

        private void ProcessError(ErrorEvent e)
            {
            // Any error moves a non-failed proxy to Failed, including from Connected; a second
            // error while Failed is reported as unhandled.
            if (!(State is Failed))
                SetState(new Failed(e.Error));
            else
                ReportUnhandledEvent(e);
            }


        /// <summary>
        /// As async void, every failure is caught here and turned into an ErrorEvent rather than
        /// escaping.
        /// </summary>
        private async void ConnectWork()
            {
            try
                {
                var request = new ServiceStatusRequest();
                var result = await Node.Transact<ServiceStatusRequest, ServiceStatusResponse>(request, ServiceAddress);
                Trace(ShowVerbose, "M5098-12: service " + ServiceAddress + " status inquiry result:", result.ToDebugString());
                QueueEvent(new ConnectCompletedEvent(result));
                ReportCommunication();
                }
            catch (Exception ex)
                {
                // The warning is logged only when the monitor's report returns true.
                if (ReportCommunication(ex))
                    Warning(true, "W5061-22: VX service " + ServiceAddress + " status inquiry failed:", ex);

                QueueEvent(new ErrorEvent(ex));
                }
            }


        private class Connecting : StateBase { }
        private class Connected : StateBase { }
        /// <summary>
        /// Deriving from Connected makes IsConnected true while a refresh runs, so the old status
        /// stays usable.
        /// </summary>
        private class Refreshing : Connected { }
        private class Failed : StateBase
            {
            public Exception Error { get; }
            public Failed(Exception error)
                { Error = error; }
            }

        private class ConnectEvent : WaitableEventTaskBase<int>
            {
            public bool Refresh { get; }
            public ConnectEvent(bool refresh)
                { Refresh = refresh; }
            }

        private class ConnectCompletedEvent : EventBase
            {
            public ServiceStatusResponse Response { get; }
            public ConnectCompletedEvent(ServiceStatusResponse response)
                { Response = response; }
            }

        private class ErrorEvent : EventBase
            {
            public Exception Error { get; }
            public ErrorEvent(Exception error)
                { Error = error; }
            }
        }
    }
