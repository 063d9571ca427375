using DORLERIA.FileSystems;
using DORLERIA.Manifest;

namespace DORLERIA.Web.DAV
{
    public class AONDAVObject : IAONDAVObject
    {
        public string Name { get; set; }

        public string[] Path { get; set; }

        public string[] RelativePath { get; set; }

        public IFileSystemProjector Projector { get; set; }

        public string CollectionURI { get; set; }

        public string ContentType { get; set; }

        public bool IsCollection { get; set; }

        public bool IsFile { get; set; }

        public bool IsExisting { get; set; }

        public bool IsReadOnly { get; set; }

        public IManifestEntry PublicationManifest { get; set; }

        /// <summary>
        /// A null Path gives "/"; Path ["a", "b"] gives "/a/b". Segments are joined as they stand,
        /// with no escaping.
        /// </summary>
        public override string ToString()
        {
            return "/" + string.Join("/", Path ?? new string[0]);
        }
    }
}
