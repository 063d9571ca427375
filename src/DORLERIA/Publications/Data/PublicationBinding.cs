namespace DORLERIA.Publications.Data
{
    /// <summary>
    /// A repository URI, with the anchor key and publication time for that repository.
    /// </summary>
    public class PublicationBinding
    {
        public string RepositoryURI;

        public byte[] AnchorKey;

        public DateTime PublicationTime;
    }
}
