using Communication.Client.WebSocket;

namespace DORLERIA.Collections.Abstract
{
    /// <summary>
    /// Takes the status the workspace's clients report.
    /// </summary>
    public interface ICollectionManagerClients
    {
        void Dispatch(ClientStatusEventArgs args);
    }
}
