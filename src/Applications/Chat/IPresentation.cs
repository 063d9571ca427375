using Applications.Chat.Data;
using DORLERIA;
using DORLERIA.Manifest;

namespace Applications.Chat
{
    /// <summary>
    /// How a workspace or publication item is shown: its manifest, the properties and results
    /// read from it, and the templates that render it.
    /// </summary>
    public interface IPresentation
    {
        string AuthorName { get; }

        bool CanModify { get; }

        string Description { get; }

        IManifestEntry Entry { get; }

        bool IsPublicationOwner { get; }

        bool IsReadOnly { get; }

        DORLERIA.Manifest.ManifestKind Kind { get; }

        string MainContentURI { get; }

        IPublicationManifest Manifest { get; }

        string ManifestKind { get; }

        IEnumerable<ManifestResult> ManifestResults { get; }

        object Properties { get; }

        IEnumerable<string> RenderingTemplates { get; }

        SearchResult SearchResult { get; }

        string Title { get; }

        string URI { get; }

        /// <summary>
        /// The properties in the given format; null gives the presentation's own kind.
        /// </summary>
        object GetProperties(Type format = null);
    }
}
