using Common;
using DORLERIA.Changes;
using DORLERIA.Interfaces;

namespace DORLERIA.FileSystems
{
    /// <summary>
    /// The whole workspace as a file system: paths are rooted at its root.
    /// </summary>
    public class DORLERIAWorkspaceProjector : IFileSystemProjector
    {
        private readonly ICollectionManager _cm;

        public DORLERIAWorkspaceProjector(ICollectionManager cm)
        {
            _cm = cm;
        }

        /// <summary>
        /// The collection manager itself serves as IO, with paths rooted at the workspace root.
        /// </summary>
        public INamespaceIO IO => _cm;

        public void CreateDirectory(string path)
        {
            string[] names = PathBuilder.Parse(path).ToArray();
            var entry = _cm.OpenCollection(names, true);
            // The collection's own path is cut off, e.g. /shared/x/d in a collection at /shared/x
            // leaves d.
            entry.FS.CreateDirectory(names.Skip(entry.PresentationPath.Length).ToPath());
        }

        public Change Stats(string path)
        {
            // Which entry answered is discarded.
            return _cm.GetStats(out _, PathBuilder.Parse(path));
        }

        public Stream OpenFile(string path, FileMode mode, FileAccess access)
        {
            string[] names = PathBuilder.Parse(path).ToArray();
            var entry = _cm.OpenCollection(names, true);
            return entry.FS.OpenFile(names.Skip(entry.PresentationPath.Length).ToPath(), mode, access);
        }
    }
}
