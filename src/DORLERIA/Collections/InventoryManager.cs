using DORLERIA.Repositories;

namespace DORLERIA.Collections
{
    /// <summary>
    /// Every member reads through to the workspace; nothing is cached here.
    /// </summary>
    public class InventoryManager : IInventoryManager
    {
        private readonly DORLERIAWorkspace _workspace;

        public InventoryManager(DORLERIAWorkspace workspace)
        {
            _workspace = workspace;
        }

        public bool IsAvailable => _workspace.IsInventoryAvailable;

        /// <summary>
        /// Calls OpenCollection on every read of Entry; the result is not kept.
        /// </summary>
        public ICollectionManagerEntry Entry => _workspace.OpenCollection(DORLERIAWorkspace.InventoryPath);

        public IRepositoryPreferences RepositoryPreferences => _workspace.GetService<IRepositoryPreferences>();
    }
}
