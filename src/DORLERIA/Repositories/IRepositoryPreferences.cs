using DORLERIA.Repositories.Data;

namespace DORLERIA.Repositories
{
    /// <summary>
    /// The repositories the user keeps a setting for, searched in their order.
    /// </summary>
    public interface IRepositoryPreferences
    {
        Task Update(RepositoryMonitorStatus status);

        Task<IRepositoryLocator[]> GetSearchRepositories();
    }
}
