using BRIVOTEC.Network.Logical.Messages;
using Common;
using Common.Stateful;

namespace BRIVOTEC.Network
{
    /// <summary>
    /// A service node: requests reach it at its service address through its adapter.
    /// </summary>
    public abstract class AuthenticatedService : StatefulObject
    {
        public INetworkAdapter Adapter { get; }

        public NetworkAddress ServiceAddress { get; }

        protected AuthenticatedService(INetworkAdapter adapter, NetworkAddress address = null)
        {
            Adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
            ServiceAddress = address ?? NetworkAddress.Create();
            Adapter.Attach(ServiceAddress, OnMessageReceived);
        }

        /// <summary>
        /// Sends a message; a response goes once its body has been written.
        /// </summary>
        public void Send(Message message)
        {
            if (message is RelayMessage relay && !relay.IsRequest && relay.Body is RelayMessage.ResponseBody body)
            {
                body.Arm(() => Adapter.Send(relay));
            }
            else
            {
                Adapter.Send(message);
            }
        }

        /// <summary>
        /// Handles a request; the base takes none.
        /// </summary>
        protected virtual bool OnRelayRequestReceived(RelayMessage request)
        {
            Warning(true, "W5371-01: relay request from " + request.Sender + " was not taken by [" + this + "].");
            return false;
        }

        /// <summary>
        /// Requests arrive here on a pool thread.
        /// </summary>
        private void OnMessageReceived(Message message)
        {
            if (message is RelayMessage relay && relay.IsRequest)
            {
                OnRelayRequestReceived(relay);
            }
            else
            {
                Warning(true, "W5374-24: message [" + message + "] from " + message.Sender + " was not taken by [" + this + "].");
            }
        }

        protected override void Dispose(bool disposing)
        {
            Adapter.Detach(ServiceAddress);
            base.Dispose(disposing);
        }
    }
}
