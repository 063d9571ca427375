using CUBE4265.Security;

namespace DORLERIA.Publications.Data
{
    /// <summary>
    /// What a repository holds of a publication beside its content.
    /// </summary>
    public class PublicationManifestHeader
    {
        public DateTime PublicationTime;
        public List<AttachmentSignature> Signatures;
    }
}
