using DORLERIA.Publications;
using DORLERIA.Publications.Data;

namespace DORLERIA.Manifest
{
    /// <summary>
    /// A manifest being written.
    /// </summary>
    public interface IPublicationManifestTemplate
    {
        /// <summary>
        /// XmlManifestFactory.Create returns one filled from a shipped kind template.
        /// </summary>
        void SetPropertyText(string name, string value, bool append);

        void SetPermission(string user, PublicationPermission permission);

        void SetPublications(IEnumerable<PublicationResult> results, object options);

        void AddRepository(string uri, bool publisher);

        void AddParticipant(SharingParticipant participant);

        void ValidateSchema();

        void Save(Stream stream);
    }
}
