using Common;
using DORLERIA.Publications.Data;

namespace DORLERIA.Publications
{
    /// <summary>
    /// Publications found in repositories, by the Base32 text of their content key: the
    /// workspace shows each at <c>~/&lt;key&gt;</c>.
    /// </summary>
    public class PublicationCacheManifestSource
    {
        private readonly Dictionary<string, PublicationCacheEntry> _entries = new Dictionary<string, PublicationCacheEntry>();

        public static PublicationCacheManifestSource Instance { get; } = new PublicationCacheManifestSource();

        public override string ToString()
        {
            return GetType().Name;
        }

        /// <summary>
        /// Keeps the header, and the repository as one its package can be read from.
        /// </summary>
        public void Register(PublicationManifestHeader header, IRepositoryLocator locator)
        {
            string key = header.ContentKey.ToBase32();
            lock (_entries)
            {
                if (!_entries.TryGetValue(key, out PublicationCacheEntry entry))
                {
                    _entries[key] = entry = new PublicationCacheEntry { ContentKey = header.ContentKey };
                }
                entry.Header = header;
                if (locator != null && !entry.ContentRepositories.Contains(locator))
                {
                    entry.ContentRepositories.Add(locator);
                }
            }
        }

        /// <summary>
        /// The entry of a path <c>~/&lt;key&gt;/...</c>, or null.
        /// </summary>
        public PublicationCacheEntry GetPublicationEntry(IEnumerable<string> path)
        {
            string[] names = path.ToArray();
            if (names.Length < 2 || names[0] != "~")
            {
                return null;
            }
            lock (_entries)
            {
                return _entries.TryGetValue(names[1].ToUpperInvariant(), out PublicationCacheEntry entry) ? entry : null;
            }
        }
    }
}
