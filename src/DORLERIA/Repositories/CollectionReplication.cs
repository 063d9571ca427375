using System.Text;
using Common;
using CUBE4265.Data;
using DORLERIA.Changes;
using DORLERIA.FileSystems;
using DORLERIA.Manifest;
using DORLERIA.Repositories.Data;
using Newtonsoft.Json;
using Security.Context;

namespace DORLERIA.Repositories
{
    /// <summary>
    /// A collection kept in step with repositories, the first of them its master: the collection's
    /// record and each change set written to it are signed attachments under the SHA-256 of the
    /// collection URI; a pull brings the change sets attached since the last one.
    /// </summary>
    public class CollectionReplication : IFileSystemReplication
    {
        public const string RecordContentType = "dorleria/collection";

        public const string ChangeSetContentType = "dorleria/changeset";

        private readonly SemaphoreSlim _pullLock = new SemaphoreSlim(1, 1);

        private DateTime _lastPull;

        public CollectionReplication(string colluri, IEnumerable<IRepositoryLocator> locators, ISecurityContext security)
        {
            CollectionURI = colluri;
            RepositoryBindings = locators.Where(l => l != null).ToList();
            Security = security;
        }

        public string CollectionURI { get; }

        public IEnumerable<IRepositoryLocator> RepositoryBindings { get; }

        public IRepositoryLocator MasterRepository => RepositoryBindings.First();

        private ISecurityContext Security { get; }

        private byte[] Anchor => CollectionURI.ToSHA256();

        public override string ToString()
        {
            return GetType().Name + " " + CollectionURI;
        }

        /// <summary>
        /// The collection's record in the master repository, or null when it has none.
        /// </summary>
        public async Task<CollectionRecord> ReadRecord()
        {
            AttachResult found = (await MasterRepository.QueryAll(Security, Anchor, RecordContentType)).FirstOrDefault();
            return found == null ? null : JsonConvert.DeserializeObject<CollectionRecord>(Encoding.UTF8.GetString(found.Content));
        }

        /// <summary>
        /// Records the collection in the master repository, the user its owner.
        /// </summary>
        public async Task<CollectionRecord> Create(ManifestKind kind)
        {
            CollectionRecord record = new CollectionRecord { CollectionURI = CollectionURI, Owner = Security?.UserName, ManifestKind = kind.ToString(), Created = DateTime.UtcNow };
            await MasterRepository.AttachSigned(Security, Anchor, RecordContentType, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(record)));
            return record;
        }

        /// <summary>
        /// The change sets attached since the last pull, oldest first.
        /// </summary>
        public async Task<List<ChangeSet>> Pull()
        {
            await _pullLock.WaitAsync();
            try
            {
                List<AttachResult> found = (await MasterRepository.QueryAll(Security, Anchor, ChangeSetContentType, true, _lastPull)).OrderBy(a => a.UpdateTime).ToList();
                if (found.Count > 0)
                {
                    _lastPull = found[found.Count - 1].UpdateTime;
                }
                return found.Select(a => ChangeSetPackage.Unpack(a.Content)).ToList();
            }
            finally
            {
                _pullLock.Release();
            }
        }

        /// <summary>
        /// Attaches the change set, as a package, to the master repository.
        /// </summary>
        public async Task Push(ChangeSet cset)
        {
            await MasterRepository.AttachSigned(Security, Anchor, ChangeSetContentType, ChangeSetPackage.Pack(cset));
        }
    }
}
