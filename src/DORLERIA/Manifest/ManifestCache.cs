using Common;
using DORLERIA.Changes;

namespace DORLERIA.Manifest
{
    /// <summary>
    /// Items of the workspace with the <c>manifest.xml</c> their folder holds. A manifest is
    /// parsed once for each time its file was written.
    /// </summary>
    public class ManifestCache : IManifestCache
    {
        public const string ManifestFileName = "manifest.xml";

        private readonly ICollectionManager _workspace;

        private readonly Dictionary<string, (DateTime written, IPublicationManifest manifest)> _parsed = new Dictionary<string, (DateTime, IPublicationManifest)>();

        public ManifestCache(ICollectionManager workspace)
        {
            _workspace = workspace;
        }

        public override string ToString()
        {
            return GetType().Name;
        }

        public Task<IManifestEntry> GetEntry(IEnumerable<string> path)
        {
            string[] names = path.ToArray();
            if (names.FirstOrDefault() == "~")
            {
                throw new NotSupportedException("E5399-01: PublicationCacheManifestSource.Open not yet joined.");
            }
            Change self = _workspace.GetStats(out _, names)
                ?? throw new FileNotFoundException("E5324-08: " + names.ToRootedPath().Quote() + " was not found.");
            return Task.FromResult<IManifestEntry>(new ManifestEntry
            {
                Self = self,
                Path = names,
                Source = _workspace,
                Parent = _workspace,
                Manifest = GetManifest(names, self)
            });
        }

        private IPublicationManifest GetManifest(string[] path, Change self)
        {
            Change file = self.Elements.FirstOrDefault(e => e.Name == ManifestFileName && e.IsFile());
            if (file == null)
            {
                return null;
            }
            string key = path.Append(ManifestFileName).ToRootedPath();
            DateTime written = file.R?.ChangeTime ?? default;
            lock (_parsed)
            {
                if (_parsed.TryGetValue(key, out var found) && found.written == written)
                {
                    return found.manifest;
                }
            }
            IPublicationManifest manifest;
            try
            {
                using (Stream stream = file.Content.OpenRead())
                {
                    manifest = XmlManifestFactory.Read(stream);
                }
            }
            catch (Exception x) when (x is System.Xml.XmlException || x is InvalidDataException)
            {
                Log.CreateWarning().WithHeader("W5324-09: manifest " + key.Quote() + " was not readable: " + x.Message).Submit();
                manifest = null;
            }
            lock (_parsed)
            {
                _parsed[key] = (written, manifest);
            }
            return manifest;
        }

        /// <summary>
        /// The contact of the user name at <c>@/contacts/&lt;common name&gt;/&lt;key identifier&gt;</c>;
        /// the common name alone finds the contact below it. A missing one throws
        /// FileNotFoundException.
        /// </summary>
        public async Task<IManifestEntry> GetContactEntry(string userName)
        {
            string[] path = new[] { "@", "contacts" }.Concat(PathBuilder.Parse(userName)).ToArray();
            IManifestEntry entry = await GetEntry(path);
            if (entry.Manifest == null && entry.Self.Elements.FirstOrDefault(e => e.Kind == Template.directory) is Change key)
            {
                entry = await GetEntry(path.Append(key.Name));
            }
            return entry.Manifest != null ? entry : throw new FileNotFoundException("E5328-01: contact " + userName.Quote() + " was not found.");
        }

        /// <summary>
        /// Forgets the parsed manifest of the path, and with recursive those below it.
        /// </summary>
        public void Invalidate(string[] path, bool recursive)
        {
            string own = path.Append(ManifestFileName).ToRootedPath();
            string below = path.ToRootedPath().TrimEnd('/') + "/";
            lock (_parsed)
            {
                foreach (string key in _parsed.Keys.Where(k => k == own || (recursive && k.StartsWith(below, StringComparison.Ordinal))).ToList())
                {
                    _parsed.Remove(key);
                }
            }
        }
    }
}
