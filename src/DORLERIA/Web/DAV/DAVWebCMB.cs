using Common;
using DORLERIA.Changes;
using DORLERIA.Collections;

namespace DORLERIA.Web.DAV
{
    /// <summary>
    /// The workspace as DAV objects: an item is writable only in a writable collection.
    /// </summary>
    public class DAVWebCMB : IDAVFileSystemBinding2
    {
        /// <summary>
        /// Keys compare without case, so ".HTML" also gives text/html. An extension not listed
        /// leaves ContentType null.
        /// </summary>
        private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".html"] = "text/html",
            [".htm"] = "text/html",
            [".txt"] = "text/plain",
            [".css"] = "text/css",
            [".js"] = "text/javascript",
            [".xml"] = "application/xml",
            [".json"] = "application/json",
            [".pdf"] = "application/pdf",
            [".cer"] = "application/pkix-cert",
            [".png"] = "image/png",
            [".jpg"] = "image/jpeg",
            [".jpeg"] = "image/jpeg",
            [".gif"] = "image/gif",
            [".svg"] = "image/svg+xml",
            [".webp"] = "image/webp"
        };

        public DAVWebCMB(ICollectionManager collections, object options)
        {
            Collections = collections;
        }

        protected ICollectionManager Collections { get; }

        public override string ToString()
        {
            return GetType().Name;
        }

        public object GetSingle(string[] path, bool throwIfMissing)
        {
            Change change = GetStats(out ICollectionManagerEntry entry, path);
            if (change == null && throwIfMissing)
            {
                // Thrown only when throwIfMissing is set. Otherwise a missing path still yields an
                // object, with IsExisting false.
                throw new FileNotFoundException("E5325-01: " + path.ToRootedPath().Quote() + " was not found.");
            }
            // An empty path gives an empty name.
            string name = path.LastOrDefault() ?? string.Empty;
            bool file = change?.IsFile() ?? false;
            // RelativePath is the path past the collection's presentation path: ["a","b","c"]
            // under ["a"] gives ["b","c"]. It is null without an entry or when the path is
            // shorter. Without an entry the object is read-only. ContentType is set only for
            // files.
            return new AONDAVObject
            {
                Name = name,
                Path = path,
                RelativePath = entry?.PresentationPath.Length <= path.Length ? path.Skip(entry.PresentationPath.Length).ToArray() : null,
                Projector = entry?.FS,
                CollectionURI = entry?.CollectionURI,
                ContentType = file && ContentTypes.TryGetValue(System.IO.Path.GetExtension(name), out string type) ? type : null,
                IsCollection = change?.Kind.IsContainer() ?? false,
                IsFile = file,
                IsExisting = change != null,
                IsReadOnly = !(entry?.IsWritable ?? false)
            };
        }

        /// <summary>
        /// GetSingle reads stats only through this override point.
        /// </summary>
        protected virtual Change GetStats(out ICollectionManagerEntry collection, string[] path)
        {
            return Collections.GetStats(out collection, path);
        }
    }
}
