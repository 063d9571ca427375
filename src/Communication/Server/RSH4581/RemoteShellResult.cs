namespace Communication.Server.RSH4581
{
    public class RemoteShellResult
    {
        public bool SessionTerminated { get; set; }

        public string Content { get; set; }
    }
}
