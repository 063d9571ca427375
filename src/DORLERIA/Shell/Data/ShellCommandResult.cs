namespace DORLERIA.Shell.Data
{
    /// <summary>
    /// What one command line gave: its output, the error that stopped it, and whether it ended
    /// the session.
    /// </summary>
    public class ShellCommandResult
    {
        public string Content { get; set; }

        public Exception Error { get; set; }

        public bool SessionTerminated { get; set; }
    }
}
