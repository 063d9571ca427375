namespace Communication.Server.HTTP.Abstract
{
    /// <summary>
    /// A connection that a service can take over from the HTTP server.
    /// </summary>
    public interface IRawSocketContext
    {
        /// <summary>
        /// After the request, the server hands the connection to the service instead of answering.
        /// </summary>
        void SwitchToRawMode(IRawSocketService service, object parameter);

        Stream Stream { get; }
    }
}
