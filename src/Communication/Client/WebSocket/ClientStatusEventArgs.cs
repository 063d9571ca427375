namespace Communication.Client.WebSocket
{
    /// <summary>
    /// The session state a client reports, and what it means for the connection.
    /// </summary>
    public class ClientStatusEventArgs : EventArgs
    {
        public string SessionState { get; set; }

        public ClientStatusCode StatusCode { get; set; }
    }

    public enum ClientStatusCode
    {
        Unspecified,
        ClientConnected,
        NotOperational
    }
}
