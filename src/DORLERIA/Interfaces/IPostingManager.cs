using DORLERIA.Changes;
using DORLERIA.Messages.Data;
using Security.Context;

namespace DORLERIA.Interfaces
{
    /// <summary>
    /// Postings (comments) on a publication, kept in the repositories given, else the default
    /// one.
    /// </summary>
    public interface IPostingManager
    {
        Task<IEnumerable<PostingResult>> ReadPostings(IPublicationManifest manifest, ISecurityContext security, IEnumerable<string> repositories);

        Task<PostingResult> SendPosting(IPublicationManifest manifest, ChangeSet cset, ISecurityContext security, PostingParameters parameters, IEnumerable<string> repositories);
    }
}
