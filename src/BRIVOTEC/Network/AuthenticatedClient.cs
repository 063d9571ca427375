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
        protected Task<Stream> TransactStream(Stream request, NetworkAddress service)
        {
            throw new NotSupportedException("E5399-01: AuthenticatedClient.TransactStream not yet joined.");
        }

        protected async Task<ServiceLookupResult> ServiceLookup(ServiceLookupParameters parameters)
        {
            var found = await Adapter.Lookup(parameters.ServiceName);
            return new ServiceLookupResult
            {
                Endpoints = found.Select(a => new ServiceEndpointDescriptor { ServiceAddress = a }).ToArray(),
            };
        }

        private void OnMessageReceived(Message message)
        {
            throw new NotSupportedException("E5399-01: AuthenticatedClient.OnMessageReceived not yet joined.");
        }

        private void OnRoutingChange(object sender, EventArgs e)
        {
            throw new NotSupportedException("E5399-01: AuthenticatedClient.OnRoutingChange not yet joined.");
        }

        protected override void Dispose(bool disposing)
        {
            Adapter.RoutingChange -= OnRoutingChange;
            Adapter.Detach(Address);
            if (DisposeAdapterOnClose)
            {
                Adapter.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
