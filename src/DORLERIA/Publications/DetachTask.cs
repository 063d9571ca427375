using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using Security.Context;

namespace DORLERIA.Publications
{
    /// <summary>
    /// Takes publications out of the repositories they were bound in.
    /// </summary>
    public class DetachTask
    {
        private readonly List<PublicationResult> _publications = new List<PublicationResult>();

        public DetachTask(ISecurityContext security)
        {
            Security = security;
        }

        public ISecurityContext Security { get; }

        public override string ToString()
        {
            return GetType().Name;
        }

        public DetachTask WithPublications(IEnumerable<PublicationResult> publications)
        {
            _publications.AddRange(publications);
            return this;
        }

        /// <summary>
        /// Detaches each binding: what was attached under its anchor with the publication's
        /// content key.
        /// </summary>
        public async Task<PublicationResultCollection> Start()
        {
            PublicationResultCollection result = new PublicationResultCollection();
            foreach (PublicationResult publication in _publications)
            {
                foreach (PublicationBinding binding in publication.Bindings)
                {
                    await RepositoryManager.Lookup(binding.RepositoryURI).Detach(Security, binding.AnchorKey, publication.ContentKey);
                }
                result.Results.Add(publication);
            }
            return result;
        }
    }
}
