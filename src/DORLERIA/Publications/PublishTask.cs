using DORLERIA.Changes;
using DORLERIA.Publications.Data;
using Security.Context;

namespace DORLERIA.Publications
{
    /// <summary>
    /// Publishes a change set to a repository: its package under the content key, and a header
    /// of the given type under each anchor, readable by the users given access.
    /// </summary>
    public class PublishTask
    {
        private readonly List<byte[]> _anchors = new List<byte[]>();

        private readonly List<string> _readers = new List<string>();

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

        public Task<PublicationResult> Start()
        {
            throw new NotSupportedException("E5399-01: PublishTask.Start not yet joined.");
        }
    }
}
