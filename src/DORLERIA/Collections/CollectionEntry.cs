using Common;
using DORLERIA.Collections.Data;
using DORLERIA.FileSystems;
using DORLERIA.Security;
using Security.Context;

namespace DORLERIA.Collections
{
    /// <summary>
    /// A mounted collection: its folder under the workspace's <c>collections</c>, presented at
    /// its mount path.
    /// </summary>
    public class CollectionEntry : ICollectionManagerEntry
    {
        private readonly DORLERIAWorkspace _workspace;

        internal CollectionEntry(DORLERIAWorkspace workspace, MountTableRecord record, string container, IFileSystemReplication replication)
        {
            _workspace = workspace;
            Record = record;
            CollectionURI = record.CollectionURI;
            PresentationPath = PathBuilder.Parse(record.MountPath).ToArray();
            Replication = replication;
            FS = new LocalFileSystemProjector(container, workspace, PresentationPath);
        }

        internal MountTableRecord Record { get; }

        internal DORLERIA4260Namespace Namespace => (DORLERIA4260Namespace)FS.IO;

        public string CollectionURI { get; }

        public string FileName => PresentationPath.ToRootedPath();

        public string[] PresentationPath { get; }

        public bool IsReady { get; internal set; } = true;

        public bool IsWritable => IsReady;

        public IPublicationManifest Manifest => _workspace.ManifestCache.GetEntry(PresentationPath).Result.Manifest;

        public IFileSystemReplication Replication { get; }

        public IRepositoryLocator MasterRepository => Replication?.RepositoryBindings.FirstOrDefault();

        /// <summary>
        /// The workspace's user when it mounted the collection, else the context of the user who
        /// did.
        /// </summary>
        public ISecurityContext Security
        {
            get
            {
                ISecurityContext security = _workspace.DefaultSecurity;
                if (Record.ActorUserName == null || Record.ActorUserName == security?.UserName)
                {
                    return security;
                }
                return _workspace.TryGetService(out ICertificateManager certificates) ? certificates.LookupContext(Record.ActorUserName) : null;
            }
        }

        public IFileSystemProjector FS { get; }

        public override string ToString()
        {
            return GetType().Name + " " + FileName + " " + CollectionURI;
        }
    }
}
