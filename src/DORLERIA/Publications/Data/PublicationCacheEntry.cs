namespace DORLERIA.Publications.Data
{
    /// <summary>
    /// A publication known to the cache: its header and the repositories its package can be read
    /// from.
    /// </summary>
    public class PublicationCacheEntry
    {
        public byte[] ContentKey;

        public PublicationManifestHeader Header;

        public List<IRepositoryLocator> ContentRepositories = new List<IRepositoryLocator>();
    }
}
