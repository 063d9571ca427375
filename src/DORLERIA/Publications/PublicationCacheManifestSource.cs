using DORLERIA.Publications.Data;

namespace DORLERIA.Publications
{
    /// <summary>
    /// The publications fetched from repositories, read as manifest entries under <c>~</c>.
    /// </summary>
    public class PublicationCacheManifestSource
    {
        public static PublicationCacheManifestSource Instance { get; } = new PublicationCacheManifestSource();

        /// <summary>
        /// The cached publication the path (<c>~/&lt;Base32 content key&gt;/...</c>) lies in, or null.
        /// </summary>
        public PublicationCacheEntry GetPublicationEntry(IEnumerable<string> path)
        {
            throw new NotSupportedException("E5399-01: PublicationCacheManifestSource.GetPublicationEntry not yet joined.");
        }
    }
}
