namespace Communication.Exceptions
{
    /// <summary>
    /// Raised for WebSocket server errors and carries only a message.
    /// </summary>
    public class WebSocketServerException : Exception
    {
        public WebSocketServerException(string message)
            : base(message)
        {
        }
    }
}
