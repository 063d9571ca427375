using Common;
using CUBE4265;
using CUBE4265.Data;
using DORLERIA.Changes;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Messages.Data;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using Security.Context;

namespace DORLERIA.Messages
{
    /// <summary>
    /// Postings on a publication, published under the anchor of its identifier in the
    /// repositories given, else the workspace's default one.
    /// </summary>
    public class PostingManager : IPostingManager
    {
        public const string PostingContentType = "dorleria/posting";

        private readonly ICollectionManager _workspace;

        public PostingManager(ICollectionManager workspace)
        {
            _workspace = workspace;
        }

        public override string ToString()
        {
            return GetType().Name;
        }

        private List<IRepositoryLocator> GetRepositories(IEnumerable<string> repositories)
        {
            // Names that Lookup cannot resolve are dropped, and duplicate locators are kept once.
            List<IRepositoryLocator> result = (repositories ?? Enumerable.Empty<string>()).Select(RepositoryManager.Lookup).Where(r => r != null).Distinct().ToList();
            if (result.Count == 0)
            {
                // Never returns an empty list: it falls back to the default repository, or throws
                // when there is none.
                result.Add(_workspace.DefaultRepository ?? throw new InvalidOperationException("E5317-05: postings need a repository."));
            }
            return result;
        }

        private static byte[] GetPostingAnchor(IPublicationManifest manifest)
        {
            // Every posting on a publication shares this anchor, because it depends only on the
            // publication identifier.
            return ("postings:" + manifest.PublicationIdentifier).ToSHA256();
        }

        /// <summary>
        /// The postings on the publication, each once and the oldest first, as cache paths.
        /// </summary>
        public async Task<IEnumerable<PostingResult>> ReadPostings(IPublicationManifest manifest, ISecurityContext security, IEnumerable<string> repositories)
        {
            List<PublicationManifestHeader> headers = new List<PublicationManifestHeader>();
            foreach (IRepositoryLocator locator in GetRepositories(repositories))
            {
                foreach (AttachResult attachment in await locator.QueryAll(security, GetPostingAnchor(manifest), PostingContentType))
                {
                    PublicationManifestHeader header = CUBE4265Factory.GetSerializer().DeserializeFromBuffer<PublicationManifestHeader>(attachment.Content);
                    header.Signatures = attachment.Signatures;
                    PublicationCacheManifestSource.Instance.Register(header, locator);
                    headers.Add(header);
                }
            }
            // A posting held in several repositories is kept once by content key, then ordered
            // oldest first. Its path is "~/" followed by the Base32 form of the key.
            return headers.GroupBy(h => h.ContentKey.ToBase32()).Select(g => g.First()).OrderBy(h => h.PublicationTime)
                .Select(h => new PostingResult { WorkspaceURI = "~/" + h.ContentKey.ToBase32() }).ToList();
        }

        /// <summary>
        /// Publishes the change set as a posting on the publication, in each repository.
        /// </summary>
        public async Task<PostingResult> SendPosting(IPublicationManifest manifest, ChangeSet cset, ISecurityContext security, PostingParameters parameters, IEnumerable<string> repositories)
        {
            // Every posting carries a CommentOn reference to the publication it belongs to.
            PublicationManifestHeader header = new PublicationManifestHeader
            {
                Kind = nameof(ManifestKind.Posting),
                DisplayName = parameters.DisplayName,
                Author = security.UserName,
                References = new List<PublicationReference> { new PublicationReference { Relation = "CommentOn", PublicationIdentifier = manifest.PublicationIdentifier } }
            };
            if (parameters.ContextPublicationIdentifier != null)
            {
                // The Context reference is added only when a context identifier is given.
                header.References.Add(new PublicationReference { Relation = "Context", PublicationIdentifier = parameters.ContextPublicationIdentifier });
            }
            PublicationResult result = null;
            foreach (IRepositoryLocator locator in GetRepositories(repositories))
            {
                // Publishing happens once per repository, and each pass replaces result.
                result = await new PublishTask(cset, locator, security, PostingContentType).WithAnchors(new[] { GetPostingAnchor(manifest) }).WithHeader(header).Start();
            }
            // GetRepositories never returns an empty list, so result is set; the path comes from
            // the last repository's result.
            return new PostingResult { WorkspaceURI = "~/" + result.ContentKey.ToBase32() };
        }
    }
}
