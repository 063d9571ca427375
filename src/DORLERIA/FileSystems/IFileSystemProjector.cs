using DORLERIA.Changes;
using DORLERIA.Interfaces;

namespace DORLERIA.FileSystems
{
    /// <summary>
    /// A file system as paths in text, relative to its root.
    /// </summary>
    public interface IFileSystemProjector
    {
        INamespaceIO IO { get; }

        void CreateDirectory(string path);

        /// <summary>
        /// The item with its elements, or null when missing.
        /// </summary>
        Change Stats(string path);

        Stream OpenFile(string path, FileMode mode, FileAccess access);
    }
}
