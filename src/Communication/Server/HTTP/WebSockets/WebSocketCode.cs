namespace Communication.Server.HTTP.WebSockets
{
    /// <summary>
    /// The kind of frame received: a data message (Terminal) or a control frame.
    /// </summary>
    public enum WebSocketCode
    {
        Terminal,
        Ping,
        Pong,
        Close
    }
}
