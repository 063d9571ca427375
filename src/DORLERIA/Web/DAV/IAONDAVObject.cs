using DORLERIA.FileSystems;

namespace DORLERIA.Web.DAV
{
    /// <summary>
    /// A workspace item as the web sees it. Projector and RelativePath reach it in its
    /// collection; both are null outside collections.
    /// </summary>
    public interface IAONDAVObject
    {
        string[] Path { get; }

        string[] RelativePath { get; }

        IFileSystemProjector Projector { get; }

        string CollectionURI { get; }

        string ContentType { get; }

        bool IsCollection { get; }

        bool IsExisting { get; }

        bool IsReadOnly { get; }
    }
}
