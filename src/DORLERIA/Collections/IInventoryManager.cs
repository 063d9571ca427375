using DORLERIA.Repositories;

namespace DORLERIA.Collections
{
    /// <summary>
    /// The user's own collection, mounted at <c>@</c>.
    /// </summary>
    public interface IInventoryManager
    {
        bool IsAvailable { get; }

        ICollectionManagerEntry Entry { get; }

        IRepositoryPreferences RepositoryPreferences { get; }
    }
}
