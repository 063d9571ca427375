using DORLERIA.FileSystems;
using Security.Context;

namespace DORLERIA.Collections
{
    /// <summary>
    /// A collection mounted in the workspace.
    /// </summary>
    public interface ICollectionManagerEntry
    {
        string CollectionURI { get; }

        /// <summary>
        /// The mount path, rooted.
        /// </summary>
        string FileName { get; }

        string[] PresentationPath { get; }

        bool IsReady { get; }

        bool IsWritable { get; }

        /// <summary>
        /// The manifest at the collection's root, or null.
        /// </summary>
        IPublicationManifest Manifest { get; }

        IFileSystemReplication Replication { get; }

        IRepositoryLocator MasterRepository { get; }

        ISecurityContext Security { get; }

        IFileSystemProjector FS { get; }
    }
}
