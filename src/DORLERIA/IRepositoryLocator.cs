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
    }
}
