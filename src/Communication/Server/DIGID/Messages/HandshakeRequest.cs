namespace Communication.Server.DIGID.Messages
{
    /// <summary>
    /// The device's handshake message to the DIGID service (JSON, byte arrays in Base64).
    /// </summary>
    public class HandshakeRequest
    {
        public string op;

        public string code;

        public byte[] data;

        public string hsurl;

        public string service;

        public bool wanttoken;

        public bool wantsepl;
    }
}
