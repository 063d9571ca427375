using Common;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using Security.Context;

namespace DORLERIA.Security
{
    public static class DORLERIASecurityOperations
    {
        /// <summary>
        /// The security of a collection as its repository keeps it: the given repository, else
        /// the user's home repository. A collection the repository does not know throws
        /// FileNotFoundException.
        /// </summary>
        public static async Task<ICollectionSecurity> AcquireCollectionSecurity(this ISecurityContext security, string colluri, IRepositoryLocator repository, bool share = false)
        {
            repository = repository ?? security?.GetRepositoryURIs().Select(RepositoryManager.Lookup).FirstOrDefault(r => r != null)
                ?? throw new ArgumentException("E5366-02: collection " + colluri + " needs a repository.");
            CollectionRecord record = await new CollectionReplication(colluri, new[] { repository }, security).ReadRecord()
                ?? throw new FileNotFoundException("E5366-03: collection " + colluri + " is not in repository " + repository.Location.Quote() + ".");
            return new CollectionSecurity { CollectionURI = record.CollectionURI, Owner = record.Owner, RepositoryURI = repository.Location };
        }
    }
}
