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
        public static Task<ICollectionSecurity> AcquireCollectionSecurity(this ISecurityContext security, string colluri, IRepositoryLocator repository, bool share = false)
        {
            throw new NotSupportedException("E5399-01: DORLERIASecurityOperations.AcquireCollectionSecurity not yet joined.");
        }
    }
}
