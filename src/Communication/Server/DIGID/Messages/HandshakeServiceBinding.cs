namespace Communication.Server.DIGID.Messages
{
    /// <summary>
    /// A service's endpoint, absolute or relative to the handshake URL, and its own token if any.
    /// </summary>
    public class HandshakeServiceBinding
    {
        public string service;

        public string endpoint;

        public string token;
    }
}
