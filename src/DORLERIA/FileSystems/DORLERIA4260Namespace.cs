using Common;
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Interfaces;
using DORLERIA.Namespaces;

namespace DORLERIA.FileSystems
{
    /// <summary>
    /// A folder on the local disk as a namespace. With an owner, each write and delete is told
    /// to the workspace, its paths prefixed by where the folder is presented there, and a write
    /// goes on to the collection's repositories unless it came from them.
    /// </summary>
    public class DORLERIA4260Namespace : INamespaceIO
    {
        private readonly DORLERIAWorkspace _owner;

        private readonly string[] _presentationPath;

        public DORLERIA4260Namespace(string dir, DORLERIAWorkspace owner = null, string[] presentationPath = null)
        {
            // Made absolute once, so later changes of the current directory do not move the
            // folder.
            ContainerFile = System.IO.Path.GetFullPath(dir);
            _owner = owner;
            // Empty when absent, so events then carry folder-relative paths.
            _presentationPath = presentationPath ?? new string[0];
        }

        public string ContainerFile { get; }

        public string ConnectionString => new Uri(ContainerFile).AbsoluteUri;

        public override string ToString()
        {
            return GetType().Name + " " + ContainerFile;
        }

        private string GetFullPath(IEnumerable<string> path)
        {
            return System.IO.Path.Combine(new[] { ContainerFile }.Concat(path).ToArray());
        }

        public ChangeSet Read(ReadOptions options)
        {
            string full = GetFullPath(options.Path);
            // A missing path throws rather than giving an empty set.
            if (!Directory.Exists(full) && !File.Exists(full))
            {
                throw new FileNotFoundException("E5322-02: " + options.Path.ToRootedPath().Quote() + " was not found in " + ContainerFile.Quote() + ".");
            }
            // Depth 0 gives no elements; depth 1 lists direct children, each without elements of
            // its own.
            return new ChangeSet { ChangeTime = DateTime.UtcNow, Elements = ReadElements(full, options.Path, options.MaximumDepth) };
        }

        private List<Change> ReadElements(string full, string[] path, int depth)
        {
            List<Change> result = new List<Change>();
            if (depth > 0 && Directory.Exists(full))
            {
                // Ordinal order keeps listings the same across runs and cultures.
                foreach (string entry in Directory.EnumerateFileSystemEntries(full).OrderBy(e => e, StringComparer.Ordinal))
                {
                    string name = System.IO.Path.GetFileName(entry);
                    result.Add(CreateChange(entry, path.Append(name).ToArray(), depth - 1));
                }
            }
            return result;
        }

        private Change CreateChange(string full, string[] path, int depth)
        {
            bool directory = Directory.Exists(full);
            // The root, an empty path, is named after the last presentation segment, or empty when
            // there is none.
            Change change = new Change
            {
                Name = path.Length == 0 ? _presentationPath.LastOrDefault() ?? string.Empty : path[path.Length - 1],
                Kind = path.Length == 0 ? Template.root : directory ? Template.directory : Template.file,
                R = new ChangeRecord { ChangeTime = directory ? Directory.GetLastWriteTimeUtc(full) : File.GetLastWriteTimeUtc(full) },
                Elements = ReadElements(full, path, depth)
            };
            if (!directory)
            {
                // Only files get a content handle, addressed by folder-relative path.
                change.Content = new DORLERIA4260Content(this, path.ToPath());
            }
            return change;
        }

        /// <summary>
        /// The item at the path with its elements, or null when missing.
        /// </summary>
        public Change Stats(string path)
        {
            string[] names = PathBuilder.Parse(path).ToArray();
            string full = GetFullPath(names);
            // Depth 1: the item and its direct children, without grandchildren.
            return Directory.Exists(full) || File.Exists(full) ? CreateChange(full, names, 1) : null;
        }

        /// <summary>
        /// Makes the folders and writes the files of the change set, files already there being
        /// overwritten.
        /// </summary>
        public ChangeSet Write(ChangeSet cset, object origin = null)
        {
            // The folder is made first so a write into a missing one succeeds.
            Directory.CreateDirectory(ContainerFile);
            WriteElements(ContainerFile, cset.Elements);
            // The given set is changed in place and returned, not copied.
            cset.ChangeTime = DateTime.UtcNow;
            // Events come only after every file is written; an exception midway raises none.
            _owner?.OnCollectionChanged(new NamespaceEventArgs { ChangeSet = cset.PrependPath(_presentationPath), Code = "write" });
            // The origin is passed on so the owner can skip writes that came from its
            // repositories.
            _owner?.OnCollectionWritten(_presentationPath, cset, origin);
            return cset;
        }

        private static void WriteElements(string full, List<Change> changes)
        {
            foreach (Change change in changes)
            {
                string target = System.IO.Path.Combine(full, change.Name);
                // Containers recurse; any other kind becomes a file.
                if (change.Kind.IsContainer())
                {
                    Directory.CreateDirectory(target);
                    WriteElements(target, change.Elements);
                }
                else
                {
                    // File.Create truncates an existing file; a change without content leaves it
                    // empty.
                    using (FileStream output = File.Create(target))
                    {
                        if (change.Content != null)
                        {
                            using (Stream input = change.Content.OpenRead())
                            {
                                input.CopyTo(output);
                            }
                        }
                    }
                }
            }
        }

        public void CreateDirectory(string path)
        {
            string[] names = PathBuilder.Parse(path).ToArray();
            // The root is made directly and raises no event; other paths go through Write, so the
            // owner is told.
            if (names.Length == 0)
            {
                Directory.CreateDirectory(ContainerFile);
                return;
            }
            Write(ChangeSetFactory.CreateChangeSet().WithElement(ChangeSetFactory.Directory(path)));
        }

        public Stream OpenFile(string path, FileMode mode, FileAccess access, FileShare share = FileShare.Read)
        {
            string full = GetFullPath(PathBuilder.Parse(path));
            // Open and Truncate need an existing file, so only other modes make missing parent
            // folders.
            if (mode != FileMode.Open && mode != FileMode.Truncate)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
            }
            // Unlike Write, opening a file raises no event.
            return new FileStream(full, mode, access, share);
        }

        /// <summary>
        /// Deletes the file, or the folder with all it holds.
        /// </summary>
        public void Delete(string path)
        {
            string[] names = PathBuilder.Parse(path).ToArray();
            string full = GetFullPath(names);
            // An empty path never deletes the folder itself; it falls through to not found.
            if (names.Length > 0 && Directory.Exists(full))
            {
                Directory.Delete(full, true);
            }
            else if (names.Length > 0 && File.Exists(full))
            {
                File.Delete(full);
            }
            else
            {
                throw new FileNotFoundException("E5322-03: " + names.ToRootedPath().Quote() + " was not found in " + ContainerFile.Quote() + ".");
            }
            // The event names the parent folder, e.g. deleting a/b.txt reports the presentation
            // path plus a.
            _owner?.OnCollectionChanged(new NamespaceEventArgs { Path = _presentationPath.Concat(names.Take(names.Length - 1)).ToArray(), Code = "delete" });
        }
    }
}
