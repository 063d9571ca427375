using System.IO;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using Common;
using Common.Stateful;

namespace BRIVOTEC.Network
{
    /// <summary>
    /// A client node: it sends requests to service addresses through its adapter and waits for
    /// their replies. Blocks and attachments carry their own signatures, so there is no handshake.
    /// </summary>
    public abstract class AuthenticatedClient : StatefulObject
    {
        protected class Ready : StateBase { }

        protected class Connecting : StateBase { }

        /// <summary>
        /// Calls wait under their request's timestamp, so two requests in flight must never share
        /// one.
        /// </summary>
        private readonly Dictionary<DateTime, TaskCompletionSource<Message>> _pending = new Dictionary<DateTime, TaskCompletionSource<Message>>();

        public INetworkAdapter Adapter { get; }

        public NetworkAddress Address { get; }

        public string ServiceName { get; set; }

        public bool DisposeAdapterOnClose { get; set; }

        public virtual bool ShowIO => ClassTrace.IsTraceEnabled(typeof(AuthenticatedClient));

        protected bool Verbose => ClassTrace.IsTraceEnabled(GetType());

        protected AuthenticatedClient(INetworkAdapter adapter, NetworkAddress address = null)
        {
            Adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
            Address = address ?? NetworkAddress.Create();
            // Dispose detaches the address and removes the routing handler attached here.
            Adapter.Attach(Address, OnMessageReceived);
            Adapter.RoutingChange += OnRoutingChange;
        }

        public abstract Task Connect(bool forcelookup = false);

        /// <summary>
        /// Called when the adapter has a connection again.
        /// </summary>
        protected virtual void OnConnectionReady()
        {
        }

        /// <summary>
        /// Sends the request body to the service and returns the body of its reply.
        /// </summary>
        protected async Task<Stream> TransactStream(Stream request, NetworkAddress service)
        {
            var message = new RelayMessage { Sender = Address, Recipient = service, Timestamp = UniqueTimeSource.GetUniqueTime(), IsRequest = true, Body = request };
            // Continuations run asynchronously, so the awaiting caller does not resume inside
            // OnMessageReceived on the adapter's thread.
            var pending = new TaskCompletionSource<Message>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_pending)
            {
                // The call is registered before sending, so a fast reply finds it.
                _pending[message.Timestamp] = pending;
            }
            Message reply;
            try
            {
                Trace(ShowIO, LogSeverity.network, "M5374-20: ====> " + service + " request.");
                Adapter.Send(message);
                // WaitAsync throws TimeoutException after 30 s. A reply that comes later finds no
                // entry and only logs a warning.
                reply = await pending.Task.WaitAsync(TimeSpan.FromSeconds(30));
            }
            catch (TimeoutException)
            {
                throw new TimeoutException("E5374-21: service " + service + " did not answer within 30 s.");
            }
            finally
            {
                lock (_pending)
                {
                    // The entry is removed on every path: reply, timeout or failed send.
                    _pending.Remove(message.Timestamp);
                }
            }
            Trace(ShowIO, LogSeverity.network, "M5374-22: <==== " + service + " " + (reply is RelayMessage ? "response." : "error."));
            // A status message is an error reply; its text becomes the exception.
            if (reply is ServiceStatusMessage status)
            {
                throw new ApplicationException(status.ErrorMessage);
            }
            // Any other reply must be a RelayMessage; the cast throws otherwise.
            return ((RelayMessage)reply).Body;
        }

        protected async Task<ServiceLookupResult> ServiceLookup(ServiceLookupParameters parameters)
        {
            var found = await Adapter.Lookup(parameters.ServiceName);
            return new ServiceLookupResult
            {
                Endpoints = found.Select(a => new ServiceEndpointDescriptor { ServiceAddress = a }).ToArray(),
            };
        }

        /// <summary>
        /// A reply completes the call that waits for its request's timestamp.
        /// </summary>
        private void OnMessageReceived(Message message)
        {
            // An error reply names its request in RequestTimestamp; other replies carry the
            // request's timestamp as their own.
            var timestamp = message is ServiceStatusMessage status ? status.RequestTimestamp : message.Timestamp;
            TaskCompletionSource<Message> pending = null;
            lock (_pending)
            {
                // An incoming request never completes a waiting call.
                if (!message.IsRequest)
                {
                    _pending.TryGetValue(timestamp, out pending);
                }
            }
            if (pending == null)
            {
                Warning(true, "W5374-23: message from " + message.Sender + " answers no request of " + Address + ".");
                return;
            }
            // TrySetResult ignores a second reply to the same request.
            pending.TrySetResult(message);
        }

        /// <summary>
        /// The adapter has its connections again when a wait of no time completes.
        /// </summary>
        private void OnRoutingChange(object sender, EventArgs e)
        {
            var connected = Adapter.WaitForConnections(0);
            if (connected.IsCompletedSuccessfully)
            {
                OnConnectionReady();
            }
            else
            {
                // Reading the exception marks a faulted wait as observed.
                connected.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        protected override void Dispose(bool disposing)
        {
            Adapter.RoutingChange -= OnRoutingChange;
            Adapter.Detach(Address);
            lock (_pending)
            {
                foreach (var pending in _pending.Values)
                {
                    // Waiting calls fail at once with ObjectDisposedException rather than at their
                    // timeout.
                    pending.TrySetException(new ObjectDisposedException(ToString()));
                }
                _pending.Clear();
            }
            // The adapter is closed only when asked; otherwise it stays open for its owner.
            if (DisposeAdapterOnClose)
            {
                Adapter.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
