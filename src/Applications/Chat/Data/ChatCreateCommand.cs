namespace Applications.Chat.Data
{
    /// <summary>
    /// Creates, mounts or publishes a collection; Action "validate" only proposes the result.
    /// </summary>
    public class ChatCreateCommand : Abstract.ChatCommand
    {
        public string Action;
        public string CollectionTemplate;
        public string CollectionURI;
        public string LogicalName;
        public string LogicalPath;
        public string PresentationDirectory;
        public string RepositoryLocation;
        public bool CreateIf;
        public bool UpdatePublication;
        public PublicationProperties Properties;
        public UriCollection Publishers;
    }
}
