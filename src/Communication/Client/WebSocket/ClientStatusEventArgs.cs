namespace Communication.Client.WebSocket
{
    /// <summary>
    /// The session state a client reports.
    /// </summary>
    public class ClientStatusEventArgs : EventArgs
    {
        public string SessionState;

        public ClientStatusCode StatusCode;
    }

    public enum ClientStatusCode
    {
        Unspecified,
        ClientConnected,
        NotOperational
    }
}
