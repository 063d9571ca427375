namespace CFS.Commands
{
    /// <summary>
    /// The reply to a command: its status and the items the command produced.
    /// </summary>
    public class CommandResult
    {
        public CommandStatusCode Status;
        public List<object> Items = new List<object>();
    }
}
