using DORLERIA.Changes;
using DORLERIA.Interfaces;
using DORLERIA.Messages.Data;
using Security.Context;

namespace DORLERIA.Messages
{
    /// <summary>
    /// Postings on a publication, published under the anchor of its identifier in the
    /// repositories given, else the workspace's default one.
    /// </summary>
    public class PostingManager : IPostingManager
    {
        private readonly ICollectionManager _workspace;

        public PostingManager(ICollectionManager workspace)
        {
            _workspace = workspace;
        }

        public override string ToString()
        {
            return GetType().Name;
        }

        public Task<IEnumerable<PostingResult>> ReadPostings(IPublicationManifest manifest, ISecurityContext security, IEnumerable<string> repositories)
        {
            throw new NotSupportedException("E5399-01: PostingManager.ReadPostings not yet joined.");
        }

        public Task<PostingResult> SendPosting(IPublicationManifest manifest, ChangeSet cset, ISecurityContext security, PostingParameters parameters, IEnumerable<string> repositories)
        {
            throw new NotSupportedException("E5399-01: PostingManager.SendPosting not yet joined.");
        }
    }
}
