using DORLERIA.Manifest;
using DORLERIA.Model;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;

namespace DORLERIA
{
    /// <summary>
    /// A manifest as read: its kind, its named properties, and who and where it is shared with
    /// and published to.
    /// </summary>
    public interface IPublicationManifest
    {
        string Author { get; }

        string Description { get; }

        string DisplayName { get; }

        string CommonName { get; }

        string MainContentURI { get; }

        /// <summary>
        /// Also serves as the CollectionURI of a PublicationCollectionEntry.
        /// </summary>
        string PublicationIdentifier { get; }

        string CollectionURI { get; }

        /// <summary>
        /// Copied into mount records when they are read as Mounted, with DisplayName and
        /// Description.
        /// </summary>
        string ManifestKindText { get; }

        ManifestKind Template { get; }

        ManifestKind CollectionTemplate { get; }

        /// <summary>
        /// Looks up a named property as text.
        /// </summary>
        string GetPropertyText(string name);

        bool GetPropertyBoolean(string name);

        IEnumerable<string> KeywordTexts { get; }

        IEnumerable<string> Repositories { get; }

        IEnumerable<string> Publishers { get; }

        IEnumerable<ManifestKeyword> Keywords { get; }

        IEnumerable<ServiceDescriptor> Services { get; }

        IEnumerable<PublicationResult> Publications { get; }

        IEnumerable<SharingParticipant> Participants { get; }

        PublicationAccessControl AccessControl { get; }
    }
}
