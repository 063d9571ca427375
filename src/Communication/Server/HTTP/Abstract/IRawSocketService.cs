namespace Communication.Server.HTTP.Abstract
{
    /// <summary>
    /// A service that owns a connection once the HTTP exchange is over.
    /// </summary>
    public interface IRawSocketService
    {
        void Start(IRawSocketContext context, object parameter);

        void Stop(IRawSocketContext context);
    }
}
