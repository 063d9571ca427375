using Common.Collections;
using DORLERIA;
using DORLERIA.Publications.Data;
using Security.Context;

namespace CUBE4265.Operations.Tasks
{
    /// <summary>
    /// Looks up publication headers under anchors (keywords, publication keys) in the
    /// repositories given, else the default one.
    /// </summary>
    public class SearchTask
    {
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

        public Task<SearchTask> Start()
        {
            throw new NotSupportedException("E5399-01: SearchTask.Start not yet joined.");
        }
    }
}
