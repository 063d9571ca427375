namespace DORLERIA.Publications.Data
{
    /// <summary>
    /// A publication in the cache: its content key, its header, and where its content lies.
    /// </summary>
    public class PublicationCacheEntry
    {
        public byte[] ContentKey;
        public PublicationManifestHeader Header;
        public List<IRepositoryLocator> ContentRepositories;
    }
}
