using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;

namespace BRIVOTEC.Network
{
    /// <summary>
    /// A node's access to the network: endpoints to connect or listen on, the local addresses
    /// attached to it, messages, and the service names published and looked up.
    /// </summary>
    public interface INetworkAdapter : IDisposable
    {
        NetworkAddress LocalAddress { get; }

        event EventHandler RoutingChange;

        void Start();

        void Bind(string endpoint, BindAction action);

        void Bind(ServiceEndpointDescriptor endpoint, BindAction action);

        Task WaitForConnections(double seconds, object reason = null);

        void Attach(NetworkAddress address, Action<Message> receiver);

        void Detach(NetworkAddress address);

        void Send(Message message);

        void Publish(string servicename, NetworkAddress address);

        Task<NetworkAddress[]> Lookup(string servicename);
    }
}
