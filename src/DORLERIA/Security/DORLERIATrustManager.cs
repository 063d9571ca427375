using DORLERIA.Manifest;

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

        public Task<IManifestEntry> Lookup(string name, TrustRelation relation)
        {
            lock (_entries)
            {
                if (_entries.TryGetValue(name, out IManifestEntry entry))
                {
                    return Task.FromResult(entry);
                }
            }
            throw new NotSupportedException("E5399-01: DORLERIATrustManager.Lookup not yet joined.");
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
