using DORLERIA.Repositories.Data;
using Newtonsoft.Json;

namespace DORLERIA.Repositories
{
    /// <summary>
    /// The user's repositories in <c>repositories.json</c> of the local cache folder: location,
    /// name and search priority each. With none kept, the workspace's default repository is
    /// searched.
    /// </summary>
    public class RepositoryPreferences : IRepositoryPreferences
    {
        /// <summary>
        /// One JSON object per repository; a lower SearchPriority is searched earlier.
        /// </summary>
        private class Entry
        {
            public string Location;

            public string DisplayName;

            public int SearchPriority;
        }

        private readonly ICollectionManager _workspace;

        /// <summary>
        /// Serializes each read-modify-write of the file among callers of this instance.
        /// </summary>
        private readonly object _lock = new object();

        public RepositoryPreferences(ICollectionManager workspace)
        {
            _workspace = workspace;
        }

        /// <summary>
        /// Read on every access, so a change of LocalCacheDirectory applies to the next read or
        /// write.
        /// </summary>
        private static string FileName => Path.Combine(RepositoryManager.Instance.LocalCacheDirectory, "repositories.json");

        public override string ToString()
        {
            return GetType().Name + " " + FileName;
        }

        private List<Entry> Read()
        {
            // A missing file, or one holding JSON null, reads as an empty list.
            return File.Exists(FileName) ? JsonConvert.DeserializeObject<List<Entry>>(File.ReadAllText(FileName)) ?? new List<Entry>() : new List<Entry>();
        }

        /// <summary>
        /// The settings kept for the location, or null.
        /// </summary>
        internal RepositorySettings GetSettings(string location)
        {
            lock (_lock)
            {
                Entry entry = Read().FirstOrDefault(e => e.Location == location);
                // Only the priority is passed on; the kept name stays in the file.
                return entry == null ? null : new RepositorySettings { SearchPriority = entry.SearchPriority };
            }
        }

        internal IEnumerable<string> GetLocations()
        {
            lock (_lock)
            {
                // Ascending priority. LINQ's OrderBy is stable, so entries with equal priorities
                // keep their file order.
                return Read().OrderBy(e => e.SearchPriority).Select(e => e.Location).ToList();
            }
        }

        /// <summary>
        /// Keeps the repository's name; one not kept yet is searched after all others.
        /// </summary>
        public Task Update(RepositoryMonitorStatus status)
        {
            lock (_lock)
            {
                List<Entry> entries = Read();
                Entry entry = entries.FirstOrDefault(e => e.Location == status.Location);
                if (entry == null)
                {
                    // A new entry gets the highest priority value plus one: with 0 and 3 kept, it
                    // gets 4. The first entry ever gets 0.
                    entries.Add(entry = new Entry { Location = status.Location, SearchPriority = entries.Count == 0 ? 0 : entries.Max(e => e.SearchPriority) + 1 });
                }
                // A null name keeps the name already kept, so an unreachable repository does not
                // erase it.
                entry.DisplayName = status.DisplayName ?? entry.DisplayName;
                // The folder may not exist yet on the first write.
                Directory.CreateDirectory(Path.GetDirectoryName(FileName));
                // The whole list is rewritten each time, with no merge against other writers.
                File.WriteAllText(FileName, JsonConvert.SerializeObject(entries, Formatting.Indented));
                status.Settings = new RepositorySettings { SearchPriority = entry.SearchPriority };
            }
            return Task.CompletedTask;
        }

        public Task<IRepositoryLocator[]> GetSearchRepositories()
        {
            IRepositoryLocator[] result = GetLocations().Select(RepositoryManager.Lookup).ToArray();
            // The workspace default is used only when no location is kept at all; once one exists,
            // the default is not searched.
            if (result.Length == 0 && _workspace.DefaultRepository != null)
            {
                result = new[] { _workspace.DefaultRepository };
            }
            return Task.FromResult(result);
        }
    }
}
