using Common;
using DORLERIA.Changes;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;

namespace DORLERIA.Publications
{
    /// <summary>
    /// Publications found in repositories, by the Base32 text of their content key: the
    /// workspace shows each at <c>~/&lt;key&gt;</c>. Their packages are kept in
    /// <c>publications/&lt;key&gt;.zip</c> of the local cache folder.
    /// </summary>
    public class PublicationCacheManifestSource
    {
        private readonly Dictionary<string, PublicationCacheEntry> _entries = new Dictionary<string, PublicationCacheEntry>();

        public static PublicationCacheManifestSource Instance { get; } = new PublicationCacheManifestSource();

        public override string ToString()
        {
            return GetType().Name;
        }

        private static string GetPackageFile(string key)
        {
            return Path.Combine(RepositoryManager.Instance.LocalCacheDirectory, "publications", key.ToUpperInvariant() + ".zip");
        }

        /// <summary>
        /// Keeps a package under the Base32 text of its content key.
        /// </summary>
        public void Store(string key, byte[] package)
        {
            string file = GetPackageFile(key);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, package);
        }

        /// <summary>
        /// The files of the publication a path <c>~/&lt;key&gt;/...</c> names: its package from
        /// the cache, else from the repositories it was found in (the workspace's default and
        /// search repositories when none), checked against the key and kept. A publication that
        /// none of them holds throws FileNotFoundException.
        /// </summary>
        public async Task<ChangeSet> Open(IEnumerable<string> path, ICollectionManager workspace)
        {
            string[] names = path.ToArray();
            if (names.Length < 2)
            {
                throw new FileNotFoundException("E5316-07: " + names.ToRootedPath().Quote() + " names no publication.");
            }
            string file = GetPackageFile(names[1]);
            if (File.Exists(file))
            {
                return ChangeSetPackage.Unpack(File.ReadAllBytes(file));
            }
            PublicationCacheEntry entry = GetPublicationEntry(names);
            byte[] contentkey = entry?.ContentKey ?? (Base32Encoding.TryGetBytes(names[1].ToUpperInvariant(), out byte[] key) ? key : null);
            List<IRepositoryLocator> locators = entry?.ContentRepositories.ToList() ?? new List<IRepositoryLocator>();
            if (locators.Count == 0)
            {
                locators.Add(workspace.DefaultRepository);
                if (workspace.TryGetService(out IRepositoryPreferences preferences))
                {
                    locators.AddRange(await preferences.GetSearchRepositories());
                }
            }
            foreach (IRepositoryLocator locator in locators.Where(l => l != null && contentkey != null).Distinct())
            {
                try
                {
                    foreach (var attachment in await locator.QueryAll(workspace.DefaultSecurity, contentkey, PublishTask.ContentType))
                    {
                        if (attachment.Content != null && ByteArrayComparer.CompareS(attachment.Content.ToSHA256(), contentkey) == 0)
                        {
                            Store(names[1], attachment.Content);
                            return ChangeSetPackage.Unpack(attachment.Content);
                        }
                    }
                }
                catch (Exception x)
                {
                    Log.CreateWarning().WithHeader("W5316-01: repository {0} gave no package {1}: {2}", locator.Location, names[1], x.Message).Submit();
                }
            }
            throw new FileNotFoundException("E5316-02: publication " + names[1].Quote() + " was not found.");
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
