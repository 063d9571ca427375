using DORLERIA.Manifest;

namespace DORLERIA.Publications.Data
{
    /// <summary>
    /// Who reports an event on a publication, of what kind the publication is, and what the
    /// event refers to.
    /// </summary>
    public class PublicationReportParameters
    {
        public string Actor;

        public ManifestKind ManifestKind;

        public List<PublicationReference> References;
    }
}
