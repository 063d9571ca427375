namespace Communication.Server.DIGID.Messages
{
    public enum HandshakeOpCode
    {
        /// <summary>
        /// The only opcode defined. Its lower-case name is used as written.
        /// </summary>
        challenge
    }
}
