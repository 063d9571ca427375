using CUBE4265.Security;

namespace DORLERIA.Publications.Data
{
    /// <summary>
    /// What a repository holds of a publication under its anchors: the manifest's fields and the
    /// key of the package that carries its files. Record and Signatures tell where a search found
    /// it and who signed it there.
    /// </summary>
    public class PublicationManifestHeader
    {
        public string PublicationIdentifier;

        public byte[] PublicationKey;

        public byte[] ContentKey;

        public string Kind;

        public string DisplayName;

        public string Description;

        public string Author;

        /// <summary>
        /// The recipients' user names, separated by ";".
        /// </summary>
        public string Recipient;

        public string MessageIntent;

        public string CollectionURI;

        public string CollectionTemplate;

        public List<PublicationReference> References;

        public List<string> ContentRepositories;

        public DateTime PublicationTime;

        public List<AttachmentSignature> Signatures;

        public PublicationRecord Record;

        public List<string> SourceRepositories;

        public PublicationManifestHeader Clone()
        {
            return (PublicationManifestHeader)MemberwiseClone();
        }
    }
}
