using Common;
using CUBE4265;
using CUBE4265.Data;
using DORLERIA.Changes;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using Security.Context;

namespace DORLERIA.Publications
{
    /// <summary>
    /// Publishes a change set to a repository: its package under the content key, and a header
    /// of the given type under each anchor, readable by the users given access.
    /// </summary>
    public class PublishTask
    {
        public const string ContentType = "dorleria/content";

        private readonly List<byte[]> _anchors = new List<byte[]>();

        private readonly List<string> _readers = new List<string>();

        private PublicationManifestHeader _header;

        public PublishTask(ChangeSet cset, IRepositoryLocator repository, ISecurityContext security, string headertype)
        {
            ChangeSet = cset;
            Repository = repository;
            Security = security;
            HeaderType = headertype;
        }

        public ChangeSet ChangeSet { get; }

        public IRepositoryLocator Repository { get; }

        public ISecurityContext Security { get; }

        public string HeaderType { get; }

        public override string ToString()
        {
            return GetType().Name + " " + Repository?.Location;
        }

        public PublishTask WithAnchors(IEnumerable<byte[]> anchors)
        {
            _anchors.AddRange(anchors);
            return this;
        }

        /// <summary>
        /// The user may read what is published; the permission does not narrow that.
        /// </summary>
        public PublishTask WithAccess(string user, string permission)
        {
            _readers.Add(user);
            return this;
        }

        /// <summary>
        /// The header to attach; its content key and publication time are set when published.
        /// </summary>
        public PublishTask WithHeader(PublicationManifestHeader header)
        {
            _header = header;
            return this;
        }

        /// <summary>
        /// Packs the change set, keeps the package in the cache and attaches it under its content
        /// key, then the header under each anchor: a binding each.
        /// </summary>
        public async Task<PublicationResult> Start()
        {
            byte[] package = ChangeSetPackage.Pack(ChangeSet);
            byte[] contentkey = package.ToSHA256();
            PublicationCacheManifestSource.Instance.Store(contentkey.ToBase32(), package);
            await Repository.AttachSigned(Security, contentkey, ContentType, package, _readers, contentkey);
            PublicationManifestHeader header = (_header ?? new PublicationManifestHeader()).Clone();
            header.ContentKey = contentkey;
            header.PublicationTime = DateTime.UtcNow;
            byte[] content = CUBE4265Factory.GetSerializer().SerializeToArray(header);
            PublicationResult result = new PublicationResult { PublicationIdentifier = header.PublicationIdentifier, PublicationKey = header.PublicationKey, ContentKey = contentkey };
            foreach (byte[] anchor in _anchors)
            {
                AttachResult attached = await Repository.AttachSigned(Security, anchor, HeaderType, content, _readers, contentkey);
                result.Bindings.Add(new PublicationBinding { RepositoryURI = Repository.Location, AnchorKey = anchor, PublicationTime = attached?.UpdateTime ?? header.PublicationTime });
            }
            PublicationCacheManifestSource.Instance.Register(header, Repository);
            return result;
        }
    }
}
