using DORLERIA.Changes;

namespace DORLERIA.Namespaces
{
    /// <summary>
    /// A change in the workspace: a write gives its change set, rooted at the workspace's root;
    /// a delete, mount or unmount gives the path of the folder that holds the item.
    /// </summary>
    public class NamespaceEventArgs : EventArgs
    {
        public ChangeSet ChangeSet;

        public string[] Path;

        /// <summary>
        /// write, delete, mount or unmount.
        /// </summary>
        public string Code;
    }
}
