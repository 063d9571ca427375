using Common;
using DORLERIA.Changes;
using DORLERIA.Collections.Data;
using DORLERIA.FileSystems;
using DORLERIA.Repositories;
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

        private IFileSystemReplication _replication;

        internal CollectionEntry(DORLERIAWorkspace workspace, MountTableRecord record, string container, IFileSystemReplication replication)
        {
            _workspace = workspace;
            Record = record;
            CollectionURI = record.CollectionURI;
            PresentationPath = PathBuilder.Parse(record.MountPath).ToArray();
            _replication = replication;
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

        public IFileSystemReplication Replication => _replication;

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

        /// <summary>
        /// Writes into the collection what its repositories have new. A collection mounted
        /// before this start gets its replication from the record's repositories the first time
        /// it is opened with a user. A repository out of reach leaves the collection as it is.
        /// </summary>
        internal void Pull()
        {
            if (_replication == null && Record.Repositories.Count > 0 && Security != null)
            {
                _replication = new CollectionReplication(CollectionURI, Record.Repositories.Select(RepositoryManager.Lookup), Security);
            }
            if (_replication is CollectionReplication replication)
            {
                try
                {
                    foreach (ChangeSet cset in replication.Pull().GetAwaiter().GetResult())
                    {
                        FS.IO.Write(cset, replication);
                    }
                }
                catch (Exception x) when (x is HttpRequestException || x is ApplicationException)
                {
                    Log.CreateWarning().WithHeader("W5318-03: collection {0} was not pulled from {1}: {2}", CollectionURI, replication.MasterRepository.Location, x.Message).Submit();
                }
            }
        }

        /// <summary>
        /// Sends a change written to the collection to its repositories, unless it came from
        /// them.
        /// </summary>
        internal void Push(ChangeSet cset, object origin)
        {
            if (_replication is CollectionReplication replication && origin != replication)
            {
                replication.Push(cset).GetAwaiter().GetResult();
            }
        }

        public override string ToString()
        {
            return GetType().Name + " " + FileName + " " + CollectionURI;
        }
    }
}
