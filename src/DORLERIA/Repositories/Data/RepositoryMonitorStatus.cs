namespace DORLERIA.Repositories.Data
{
    /// <summary>
    /// A repository as the workspace sees it: its session, or why it could not be reached, and
    /// the user's settings for it.
    /// </summary>
    public class RepositoryMonitorStatus
    {
        public string DisplayName;

        public string Location;

        public Exception ConnectError;

        public RepositorySessionStatus Session;

        public RepositorySettings Settings;
    }
}
