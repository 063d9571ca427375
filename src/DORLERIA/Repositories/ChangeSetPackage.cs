using System.IO.Compression;
using DORLERIA.Changes;
using DORLERIA.Content;

namespace DORLERIA.Repositories
{
    /// <summary>
    /// A change set as a zip package, as repositories keep it: an entry for each file, and an
    /// entry <c>dir/</c> for each folder, so that empty ones come back too.
    /// </summary>
    public static class ChangeSetPackage
    {
        public static byte[] Pack(ChangeSet cset)
        {
            using (MemoryStream result = new MemoryStream())
            {
                // leaveOpen is true so the MemoryStream outlives the archive. The archive must be
                // disposed first, which writes the zip's central directory.
                using (ZipArchive archive = new ZipArchive(result, ZipArchiveMode.Create, true))
                {
                    Pack(archive, cset.Elements, string.Empty);
                }
                // Reading here, after the archive is disposed, gives a complete zip.
                return result.ToArray();
            }
        }

        private static void Pack(ZipArchive archive, List<Change> changes, string prefix)
        {
            foreach (Change change in changes)
            {
                string name = prefix + change.Name;
                if (change.IsFile())
                {
                    ZipArchiveEntry entry = archive.CreateEntry(name, CompressionLevel.Optimal);
                    using (Stream target = entry.Open())
                    using (Stream source = change.Content.OpenRead())
                    {
                        source.CopyTo(target);
                    }
                }
                else
                {
                    // The trailing-slash entry keeps an empty folder; its children's names are
                    // prefixed with the folder name and "/".
                    archive.CreateEntry(name + "/");
                    Pack(archive, change.Elements, name + "/");
                }
            }
        }

        public static ChangeSet Unpack(byte[] package)
        {
            ChangeSet result = ChangeSetFactory.CreateChangeSet();
            using (ZipArchive archive = new ZipArchive(new MemoryStream(package, false), ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // An entry whose name parses to no elements is skipped.
                    string[] names = PathBuilder.Parse(entry.FullName).ToArray();
                    if (names.Length == 0)
                    {
                        continue;
                    }
                    // Parent folders are made as needed, so entries can arrive in any order.
                    List<Change> folder = GetFolder(result.Elements, names.Take(names.Length - 1));
                    if (entry.FullName.EndsWith("/"))
                    {
                        // A folder entry only makes sure the folder exists; an existing one is
                        // reused.
                        GetFolder(folder, names.Skip(names.Length - 1));
                    }
                    else
                    {
                        using (Stream stream = entry.Open())
                        {
                            // Content is copied into memory because the entry stream is only
                            // readable while the archive is open.
                            folder.Add(ChangeSetFactory.File(names[names.Length - 1], new AdHocStreamContent(Copy(stream), true)));
                        }
                    }
                }
            }
            return result;
        }

        private static MemoryStream Copy(Stream stream)
        {
            MemoryStream result = new MemoryStream();
            stream.CopyTo(result);
            return result;
        }

        /// <summary>
        /// The elements of the folder the names lead to, made where missing.
        /// </summary>
        private static List<Change> GetFolder(List<Change> elements, IEnumerable<string> names)
        {
            foreach (string name in names)
            {
                // Only a folder counts as a match; a file with the same name is passed over, and a
                // new folder is added beside it.
                Change folder = elements.FirstOrDefault(e => e.Name == name && !e.IsFile());
                if (folder == null)
                {
                    elements.Add(folder = ChangeSetFactory.Directory(name));
                }
                elements = folder.Elements;
            }
            return elements;
        }
    }
}
