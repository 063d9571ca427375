using DORLERIA.Changes;

namespace DORLERIA.Manifest
{
    /// <summary>
    /// A workspace item with the manifest its folder holds, if any.
    /// </summary>
    public interface IManifestEntry
    {
        IPublicationManifest Manifest { get; }

        /// <summary>
        /// The item, with its elements one level down.
        /// </summary>
        Change Self { get; }

        string[] Path { get; }

        ChangeSet ChangeSet { get; }

        /// <summary>
        /// Where the item was read: the workspace, or the publication cache.
        /// </summary>
        object Source { get; }

        ICollectionManager Parent { get; }

        Task<Stream> ReadContent(string fileName);
    }
}
