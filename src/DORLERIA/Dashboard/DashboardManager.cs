using Newtonsoft.Json;

namespace DORLERIA.Dashboard
{
    /// <summary>
    /// The workspace items the user used, kept in <c>dashboard.json</c>.
    /// </summary>
    public class DashboardManager : IDashboardManager
    {
        private readonly object _lock = new object();

        private readonly string _file;

        private readonly ICollectionManager _workspace;

        private readonly List<DashboardItemStatus> _items;

        public DashboardManager(string file, ICollectionManager workspace)
        {
            _file = file;
            _workspace = workspace;
            // A missing file or a JSON null starts an empty list.
            _items = File.Exists(file)
                ? JsonConvert.DeserializeObject<List<DashboardItemStatus>>(File.ReadAllText(file)) ?? new List<DashboardItemStatus>()
                : new List<DashboardItemStatus>();
        }

        public override string ToString()
        {
            return GetType().Name + " " + _file;
        }

        public void ReportItemUsage(ItemUsageReport report)
        {
            // Taken once, so a new item's FirstSeen and LastAccess are equal.
            DateTime now = DateTime.UtcNow;
            lock (_lock)
            {
                // Exact ordinal match on the URI, so this method adds at most one item per URI.
                DashboardItemStatus item = _items.FirstOrDefault(i => i.WorkspaceURI == report.URI);
                if (item == null)
                {
                    _items.Add(item = new DashboardItemStatus { WorkspaceURI = report.URI, FirstSeen = now });
                }
                item.LastAccess = now;
                // Every report rewrites the whole file.
                Save();
            }
        }

        private void Save()
        {
            File.WriteAllText(_file, JsonConvert.SerializeObject(_items, Formatting.Indented));
        }

        /// <summary>
        /// Items no longer in the workspace are dropped.
        /// </summary>
        public Task<IEnumerable<DashboardItemStatus>> Read()
        {
            lock (_lock)
            {
                // Pruning happens on read, not on report; the file is rewritten only if something
                // was removed.
                if (_items.RemoveAll(i => !_workspace.Exists(PathBuilder.Parse(i.WorkspaceURI))) > 0)
                {
                    Save();
                }
                // A copied list, most recent access first; the items in it are still the shared
                // ones.
                return Task.FromResult<IEnumerable<DashboardItemStatus>>(_items.OrderByDescending(i => i.LastAccess).ToList());
            }
        }
    }
}
