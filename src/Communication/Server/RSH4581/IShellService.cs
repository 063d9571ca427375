namespace Communication.Server.RSH4581
{
    /// <summary>
    /// Runs the command lines that reach a remote shell server.
    /// </summary>
    public interface IShellService
    {
        Task<RemoteShellResult> ExecuteCommand(string command);
    }
}
