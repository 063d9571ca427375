namespace DORLERIA.Collections.Data
{
    /// <summary>
    /// A collection the workspace knows: where it is mounted, how, and what its manifest said.
    /// </summary>
    public class MountTableRecord
    {
        public string CollectionURI;

        /// <summary>
        /// Rooted, e.g. <c>/private/t1</c>.
        /// </summary>
        public string MountPath;

        public MountState MountState;

        public MountMode MountMode;

        public DateTime FirstMounted;

        public string ManifestKind;

        public string DisplayName;

        public string Description;

        public List<string> Repositories = new List<string>();

        public string ActorUserName;
    }
}
