namespace Communication.Server.HTTP.WebSockets
{
    /// <summary>
    /// What a WebSocket upgrade request asks for, and whether it may be accepted.
    /// </summary>
    public class WebSocketConnect
    {
        public bool IsValid { get; set; }

        public Exception Error { get; set; }

        public string[] ProtocolsRequested { get; set; }

        public string Key { get; set; }
    }
}
