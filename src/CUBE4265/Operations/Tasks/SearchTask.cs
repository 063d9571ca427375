using Common;
using Common.Collections;
using CUBE4265.Data;
using DORLERIA;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using Security.Context;

namespace CUBE4265.Operations.Tasks
{
    /// <summary>
    /// Looks up publication headers under anchors (keywords, publication keys) in the
    /// repositories given, else the default one.
    /// </summary>
    public class SearchTask
    {
        /// <summary>
        /// Anchors add up across WithAnchors calls, and a null list adds none.
        /// </summary>
        private readonly List<byte[]> _anchors = new List<byte[]>();

        private OrderedSet<IRepositoryLocator> _repositories;

        public SearchTask(IRepositoryLocator repository, ISecurityContext security)
        {
            Repository = repository;
            Security = security;
        }

        public IRepositoryLocator Repository { get; }

        public ISecurityContext Security { get; }

        /// <summary>
        /// The headers found, once Start is done.
        /// </summary>
        public PublicationManifestHeader[] Manifests { get; private set; }

        public override string ToString()
        {
            return GetType().Name;
        }

        public SearchTask WithRepositories(OrderedSet<IRepositoryLocator> repositories)
        {
            _repositories = repositories;
            return this;
        }

        public SearchTask WithAnchors(List<byte[]> anchors)
        {
            _anchors.AddRange(anchors ?? new List<byte[]>());
            return this;
        }

        /// <summary>
        /// Each header under each anchor in each repository, with where it was found; the cache
        /// learns each. A repository that fails is left out.
        /// </summary>
        public async Task<SearchTask> Start()
        {
            List<PublicationManifestHeader> result = new List<PublicationManifestHeader>();
            // With no repository set, or an empty one, the search uses only the repository given
            // to the constructor.
            IEnumerable<IRepositoryLocator> repositories = _repositories != null && _repositories.Any() ? _repositories : new[] { Repository };
            // With no anchors, no repository is queried and Manifests ends as an empty array. Null
            // locators are skipped.
            foreach (IRepositoryLocator locator in _anchors.Count == 0 ? Enumerable.Empty<IRepositoryLocator>() : repositories.Where(r => r != null))
            {
                // A failure in one repository is logged and the search goes on with the next.
                // Headers that repository gave before the failure stay in the result.
                try
                {
                    foreach (byte[] anchor in _anchors)
                    {
                        foreach (AttachResult attachment in await locator.QueryAll(Security, anchor, PublicationManager.HeaderContentType))
                        {
                            PublicationManifestHeader header = CUBE4265Factory.GetSerializer().DeserializeFromBuffer<PublicationManifestHeader>(attachment.Content);
                            // Record shows where the header was found. AnchorKey refers to the
                            // anchor array itself, not a copy.
                            header.Record = new PublicationRecord { RepositoryLocation = locator.Location, AnchorKey = anchor, UpdateTime = attachment.UpdateTime };
                            header.Signatures = attachment.Signatures;
                            PublicationCacheManifestSource.Instance.Register(header, locator);
                            result.Add(header);
                        }
                    }
                }
                catch (Exception x)
                {
                    Log.CreateWarning().WithHeader("W5316-05: repository {0} was not searched: {1}", locator.Location, x.Message).Submit();
                }
            }
            // Manifests stays null until Start has finished.
            Manifests = result.ToArray();
            return this;
        }
    }
}
