using CUBE4265;
using DORLERIA.Repositories.Data;
using Security.Context;

namespace DORLERIA
{
    /// <summary>
    /// A repository by its location.
    /// </summary>
    public interface IRepositoryLocator
    {
        string Location { get; }

        Task<RepositorySessionStatus> GetStatus(ISecurityContext security = null);

        T GetRepositoryService<T>(ISecurityContext security) where T : class;

        /// <summary>
        /// A client that speaks to the repository for the user; null security is anonymous.
        /// </summary>
        ICUBE4365Client Connect(ISecurityContext security);
    }
}
