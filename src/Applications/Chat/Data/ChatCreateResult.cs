namespace Applications.Chat.Data
{
    /// <summary>
    /// Disposition is Unspecified and every reference field is null until set.
    /// </summary>
    public class ChatCreateResult
    {
        public string Action;
        public string Author;
        public string CollectionTemplate;
        public string CollectionURI;
        public string LogicalName;
        public string RepositoryLocation;
        public string DisplayName;
        public string Description;
        public string PresentationPath;
        public RepositoryList Publishers;
        public AccessControlCollection AccessControl;
        public CollectionDisposition Disposition;
        public ChatPathSegmentList MountPathSGL;
    }

    public enum CollectionDisposition
    {
        /// <summary>
        /// Unspecified is 0, the value of a field that was never assigned.
        /// </summary>
        Unspecified,
        Mounted,
        Rejected,
    }
}
