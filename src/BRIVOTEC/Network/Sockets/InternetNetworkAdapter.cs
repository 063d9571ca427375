using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;

namespace BRIVOTEC.Network.Sockets
{
    /// <summary>
    /// The TCP adapter: it listens on or connects to "ip:port" endpoints, carries messages between
    /// the addresses attached to it, and keeps the service names published through it.
    /// </summary>
    public class InternetNetworkAdapter : INetworkAdapter
    {
        public NetworkAddress LocalAddress { get; private set; }

        public event EventHandler RoutingChange;

        public void Start()
        {
            throw new NotSupportedException("E5399-01: InternetNetworkAdapter.Start not yet joined.");
        }

        public void Bind(string endpoint, BindAction action)
        {
            throw new NotSupportedException("E5399-01: InternetNetworkAdapter.Bind not yet joined.");
        }

        public void Bind(ServiceEndpointDescriptor endpoint, BindAction action)
        {
            throw new NotSupportedException("E5399-01: InternetNetworkAdapter.Bind not yet joined.");
        }

        public Task WaitForConnections(double seconds, object reason = null)
        {
            throw new NotSupportedException("E5399-01: InternetNetworkAdapter.WaitForConnections not yet joined.");
        }

        public void Attach(NetworkAddress address, Action<Message> receiver)
        {
            throw new NotSupportedException("E5399-01: InternetNetworkAdapter.Attach not yet joined.");
        }

        public void Detach(NetworkAddress address)
        {
            throw new NotSupportedException("E5399-01: InternetNetworkAdapter.Detach not yet joined.");
        }

        public void Send(Message message)
        {
            throw new NotSupportedException("E5399-01: InternetNetworkAdapter.Send not yet joined.");
        }

        public void Publish(string servicename, NetworkAddress address)
        {
            throw new NotSupportedException("E5399-01: InternetNetworkAdapter.Publish not yet joined.");
        }

        public Task<NetworkAddress[]> Lookup(string servicename)
        {
            throw new NotSupportedException("E5399-01: InternetNetworkAdapter.Lookup not yet joined.");
        }

        public void Dispose()
        {
            throw new NotSupportedException("E5399-01: InternetNetworkAdapter.Dispose not yet joined.");
        }
    }
}
