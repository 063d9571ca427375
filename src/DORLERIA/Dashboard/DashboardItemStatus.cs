namespace DORLERIA.Dashboard
{
    public class DashboardItemStatus
    {
        public string WorkspaceURI;

        /// <summary>
        /// UTC; set on every usage report.
        /// </summary>
        public DateTime LastAccess;

        public DateTime FirstSeen;
    }
}
