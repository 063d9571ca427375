namespace DORLERIA.Repositories
{
    /// <summary>
    /// A repository as one user reaches it.
    /// </summary>
    public interface IRepositoryAccessContext
    {
    }
}
