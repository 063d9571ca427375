using Common;
using DORLERIA.Changes;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using DORLERIA.Publications;
using Security.Context;

namespace DORLERIA.Collections
{
    /// <summary>
    /// A publication found in repositories, standing as a read-only collection at
    /// <c>~/&lt;key&gt;</c>: its files and manifest are those of its package, read through the
    /// manifest cache. Nothing is written into it.
    /// </summary>
    public class PublicationCollectionEntry : ICollectionManagerEntry, IFileSystemProjector, INamespaceIO
    {
        private readonly ICollectionManager _workspace;

        internal PublicationCollectionEntry(ICollectionManager workspace, string key)
        {
            _workspace = workspace;
            // Shown at ~/key; every file path is this prefix plus the relative path.
            PresentationPath = new[] { "~", key };
        }

        /// <summary>
        /// Null when the manifest cache has no entry for the key.
        /// </summary>
        public string CollectionURI => Manifest?.PublicationIdentifier;

        public string FileName => PresentationPath.ToRootedPath();

        public string[] PresentationPath { get; }

        public bool IsReady => true;

        public bool IsWritable => false;

        /// <summary>
        /// Blocks on the cache lookup; each read of Manifest asks the cache again.
        /// </summary>
        public IPublicationManifest Manifest => _workspace.ManifestCache.GetEntry(PresentationPath).Result?.Manifest;

        public IFileSystemReplication Replication => null;

        /// <summary>
        /// The first content repository listed; null when the publication is unknown or lists none.
        /// </summary>
        public IRepositoryLocator MasterRepository => PublicationCacheManifestSource.Instance.GetPublicationEntry(PresentationPath)?.ContentRepositories.FirstOrDefault();

        public ISecurityContext Security => _workspace.DefaultSecurity;

        public IFileSystemProjector FS => this;

        public INamespaceIO IO => this;

        public override string ToString()
        {
            return GetType().Name + " " + FileName;
        }

        private UnauthorizedAccessException NotWritable(IEnumerable<string> path)
        {
            // The path in the message is rooted at the entry, e.g. ~/key/a/b.
            return new UnauthorizedAccessException("E5323-06: " + PresentationPath.Concat(path).ToRootedPath().Quote() + " is not in a writable collection.");
        }

        public Change Stats(string path)
        {
            return _workspace.ManifestCache.GetEntry(PresentationPath.Concat(PathBuilder.Parse(path))).Result?.Self;
        }

        public ChangeSet Read(ReadOptions options)
        {
            // A null from Stats, a path missing from the cache, becomes FileNotFoundException.
            Change change = Stats(options.Path.ToPath()) ?? throw new FileNotFoundException("E5323-05: " + PresentationPath.Concat(options.Path).ToRootedPath().Quote() + " was not found.");
            // ChangeTime is the time of reading, not of the content.
            return new ChangeSet { ChangeTime = DateTime.UtcNow, Elements = change.Elements };
        }

        public ChangeSet Write(ChangeSet cset, object origin = null)
        {
            throw NotWritable(new string[0]);
        }

        public void CreateDirectory(string path)
        {
            throw NotWritable(PathBuilder.Parse(path));
        }

        public Stream OpenFile(string path, FileMode mode, FileAccess access)
        {
            // Any access other than Read is refused whatever the mode; mode is not passed on when
            // reading.
            if (access != FileAccess.Read)
            {
                throw NotWritable(PathBuilder.Parse(path));
            }
            return _workspace.OpenRead(PresentationPath.Concat(PathBuilder.Parse(path)));
        }
    }
}
