using Common;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;

namespace DORLERIA.Security
{
    /// <summary>
    /// The manifests of the users a workspace has looked up, kept until invalidated.
    /// </summary>
    public class DORLERIATrustManager : ITrustManager
    {
        private readonly Dictionary<string, IManifestEntry> _entries = new Dictionary<string, IManifestEntry>(StringComparer.OrdinalIgnoreCase);

        public DORLERIATrustManager(ICollectionManager collections)
        {
            Collections = collections;
        }

        private ICollectionManager Collections { get; }

        public override string ToString()
        {
            return GetType().Name;
        }

        /// <summary>
        /// The user's manifest as the user published it, <c>cfs:user:&lt;name&gt;</c>, opened from
        /// the publication cache; null when nobody published one under the name.
        /// </summary>
        public async Task<IManifestEntry> Lookup(string name, TrustRelation relation)
        {
            lock (_entries)
            {
                if (_entries.TryGetValue(name, out IManifestEntry found))
                {
                    return found;
                }
            }
            PublicationStatusRecord record = await Collections.GetService<IPublicationManager>().Search("cfs:user:" + name);
            if (record?.ContentKey == null)
            {
                return null;
            }
            IManifestEntry entry = await Collections.ManifestCache.GetEntry(new[] { "~", record.ContentKey.ToBase32() });
            lock (_entries)
            {
                _entries[name] = entry;
            }
            return entry;
        }

        public void Invalidate(string name)
        {
            lock (_entries)
            {
                _entries.Remove(name);
            }
        }
    }
}
