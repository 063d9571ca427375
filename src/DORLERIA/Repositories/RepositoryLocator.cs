using CUBE4265;
using DORLERIA.Repositories.Data;
using Security.Context;

namespace DORLERIA.Repositories
{
    /// <summary>
    /// A repository reached through the CUBE client its URI's scheme selects.
    /// </summary>
    public class RepositoryLocator : IRepositoryLocator
    {
        /// <summary>
        /// Internal so that locators are made only through the repository manager's lookup.
        /// </summary>
        internal RepositoryLocator(string location)
        {
            Location = location;
        }

        public string Location { get; }

        public override string ToString()
        {
            return Location;
        }

        /// <summary>
        /// Each call makes a new client for Location under the given context.
        /// </summary>
        public ICUBE4365Client Connect(ISecurityContext security)
        {
            return CUBE4265Factory.GetClient(Location, security);
        }

        /// <summary>
        /// The user's session as the repository reports it; a repository that cannot be reached
        /// throws.
        /// </summary>
        public async Task<RepositorySessionStatus> GetStatus(ISecurityContext security = null)
        {
            // Any failure to connect or to read the status is passed on to the caller, never
            // turned into a disconnected status.
            var status = await Connect(security).Status(null);
            return new RepositorySessionStatus
            {
                DisplayName = status.DisplayName,
                SessionIdentifier = status.SessionIdentifier,
                StorageKey = status.StorageKey,
                Implementation = status.Implementation,
                Owner = status.Owner,
                UserName = status.UserName,
                GeneralAccess = status.GeneralAccess,
                AssertedQuota = status.AssertedQuota,
                ActiveQuota = status.ActiveQuota,
                BSPurchased = status.BSPurchased,
                BSUsed = status.BSUsed,
                IsConnected = true,
                RepositoryServices = status.Services
            };
        }

        /// <summary>
        /// Only types that RepositoryAccessContext can be cast to are served, for example
        /// IRepositoryStatusInquiry; any other T throws NotSupportedException.
        /// </summary>
        public T GetRepositoryService<T>(ISecurityContext security) where T : class
        {
            return new RepositoryAccessContext(this, security) as T
                ?? throw new NotSupportedException("E5312-02: repository service " + typeof(T).Name + " was not supported.");
        }
    }
}
