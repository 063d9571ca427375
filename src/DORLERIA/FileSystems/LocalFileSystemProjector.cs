using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Interfaces;

namespace DORLERIA.FileSystems
{
    /// <summary>
    /// A local folder, through its DORLERIA4260Namespace.
    /// </summary>
    public class LocalFileSystemProjector : IFileSystemProjector
    {
        private readonly DORLERIA4260Namespace _ns;

        public LocalFileSystemProjector(string root, DORLERIAWorkspace owner = null, string[] presentationPath = null)
        {
            // With an owner, writes made through this projector are reported to the workspace.
            _ns = new DORLERIA4260Namespace(root, owner, presentationPath);
        }

        public INamespaceIO IO => _ns;

        public override string ToString()
        {
            return GetType().Name + " " + _ns.ContainerFile;
        }

        public void CreateDirectory(string path)
        {
            _ns.CreateDirectory(path);
        }

        public Change Stats(string path)
        {
            return _ns.Stats(path);
        }

        public Stream OpenFile(string path, FileMode mode, FileAccess access)
        {
            // Uses the namespace's default share, FileShare.Read.
            return _ns.OpenFile(path, mode, access);
        }
    }
}
