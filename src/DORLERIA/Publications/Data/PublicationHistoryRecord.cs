using DORLERIA.Manifest;

namespace DORLERIA.Publications.Data
{
    /// <summary>
    /// An event reported on a publication.
    /// </summary>
    public class PublicationHistoryRecord
    {
        public PublicationEventKind EventKind;
        public string Actor;
        public ManifestKind ManifestKind;
        public List<PublicationReference> References;
        public DateTime EventTime;
    }
}
