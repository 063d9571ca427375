using DORLERIA.Repositories.Data;

namespace DORLERIA.Repositories
{
    /// <summary>
    /// Asks a repository for one user's session status, its session included.
    /// </summary>
    public interface IRepositoryStatusInquiry
    {
        Task<RepositorySessionStatus> GetStatus();
    }
}
