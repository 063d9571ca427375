using Common;
using DORLERIA.Collections.Data;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;

namespace DORLERIA.Collections
{
    /// <summary>
    /// A workspace file opened for a task; exclusive shuts others out (FileShare.None) until it
    /// is closed.
    /// </summary>
    public class SynchronizedFileAccessor : IFileAccessor
    {
        private readonly ICollectionManager _cm;

        private readonly LockDomain _domain;

        private readonly FileMode _mode;

        private readonly FileAccess _access;

        private readonly bool _createDirectory;

        public SynchronizedFileAccessor(ICollectionManager cm, string rootedPath, LockDomain domain, FileMode mode, FileAccess access, bool createDirectory)
        {
            _cm = cm;
            FileName = rootedPath;
            _domain = domain;
            _mode = mode;
            _access = access;
            _createDirectory = createDirectory;
        }

        public string FileName { get; }

        public Stream Content { get; private set; }

        public bool IsOpen => Content != null;

        public override string ToString()
        {
            return GetType().Name + " " + FileName;
        }

        public Task Open(bool exclusive)
        {
            string[] path = PathBuilder.Parse(FileName).ToArray();
            // An entry of any other type throws InvalidCastException here.
            CollectionEntry entry = (CollectionEntry)_cm.OpenCollection(path, true);
            // The path below the collection, e.g. /a/b/f.txt in a collection at /a gives b, f.txt.
            string[] relative = path.Skip(entry.PresentationPath.Length).ToArray();
            // Only parent folders are made, and only when the file is not at the collection's top
            // level.
            if (_createDirectory && relative.Length > 1)
            {
                entry.FS.CreateDirectory(relative.Take(relative.Length - 1).ToPath());
            }
            // Exclusive denies all sharing until Close; otherwise others may read and write
            // alongside.
            Content = entry.Namespace.OpenFile(relative.ToPath(), _mode, _access, exclusive ? FileShare.None : FileShare.ReadWrite);
            return Task.CompletedTask;
        }

        public Task Close()
        {
            // A second Close does nothing more once Content is null.
            Content?.Dispose();
            Content = null;
            return Task.CompletedTask;
        }
    }
}
