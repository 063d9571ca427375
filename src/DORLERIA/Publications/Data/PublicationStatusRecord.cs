using DORLERIA.Manifest;

namespace DORLERIA.Publications.Data
{
    /// <summary>
    /// What is known of a publication: its header fields, where it is and what happened to it.
    /// </summary>
    public class PublicationStatusRecord
    {
        public string PublicationIdentifier;
        public ManifestKind ManifestKind;
        public string DisplayName;
        public string Description;
        public string Author;
        public byte[] ContentKey;
        public List<string> Repositories;
        public List<PublicationHistoryRecord> History;
    }
}
