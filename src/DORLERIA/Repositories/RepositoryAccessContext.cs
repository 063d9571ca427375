using DORLERIA.Repositories.Data;
using Security.Context;

namespace DORLERIA.Repositories
{
    /// <summary>
    /// A repository as one user reaches it.
    /// </summary>
    public class RepositoryAccessContext : IRepositoryStatusInquiry, IRepositoryAccessContext
    {
        /// <summary>
        /// Pairs a locator with one user's security context, so that GetStatus always asks the
        /// locator under that context.
        /// </summary>
        public RepositoryAccessContext(IRepositoryLocator locator, ISecurityContext security)
        {
            Locator = locator;
            Security = security;
        }

        public IRepositoryLocator Locator { get; }

        public ISecurityContext Security { get; }

        public Task<RepositorySessionStatus> GetStatus()
        {
            return Locator.GetStatus(Security);
        }
    }
}
