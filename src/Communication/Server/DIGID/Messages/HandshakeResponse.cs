namespace Communication.Server.DIGID.Messages
{
    /// <summary>
    /// The DIGID service's answer: the protocol's reply, a token, and the service endpoints.
    /// </summary>
    public class HandshakeResponse
    {
        public bool success;

        public string message;

        public byte[] data;

        public List<HandshakeServiceBinding> sepl;

        public string token;

        public int ttl;
    }
}
