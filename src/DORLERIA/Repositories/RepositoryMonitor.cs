using DORLERIA.Repositories.Data;
using Security.Context;

namespace DORLERIA.Repositories
{
    /// <summary>
    /// The repositories a workspace knows of, and how each is reached.
    /// </summary>
    public class RepositoryMonitor
    {
        private readonly ICollectionManager _workspace;

        private readonly List<IRepositoryLocator> _registered = new List<IRepositoryLocator>();

        public RepositoryMonitor(ICollectionManager workspace)
        {
            _workspace = workspace;
        }

        public override string ToString()
        {
            return GetType().Name;
        }

        private RepositoryPreferences Preferences => _workspace.TryGetService<IRepositoryPreferences>() as RepositoryPreferences;

        /// <summary>
        /// The default repository, those of the user's certificate, those the user keeps and those
        /// registered, each once.
        /// </summary>
        public IEnumerable<IRepositoryLocator> Locators
        {
            get
            {
                List<IRepositoryLocator> result = new List<IRepositoryLocator> { _workspace.DefaultRepository };
                result.AddRange((_workspace.DefaultSecurity?.GetRepositoryURIs() ?? Enumerable.Empty<string>()).Select(RepositoryManager.Lookup));
                result.AddRange((Preferences?.GetLocations() ?? Enumerable.Empty<string>()).Select(RepositoryManager.Lookup));
                lock (_registered)
                {
                    result.AddRange(_registered);
                }
                return result.Where(r => r != null).Distinct().ToList();
            }
        }

        /// <summary>
        /// The repository's session for the user (the workspace's by default); one that cannot be
        /// reached gives its error as ConnectError. With register, the workspace knows it from
        /// then on.
        /// </summary>
        public async Task<RepositoryMonitorStatus> GetMonitorStatus(IRepositoryLocator locator, ISecurityContext security = null, bool register = false)
        {
            RepositoryMonitorStatus result = new RepositoryMonitorStatus { Location = locator.Location };
            try
            {
                result.Session = await locator.GetStatus(security ?? _workspace.DefaultSecurity);
                result.DisplayName = result.Session.DisplayName;
            }
            catch (Exception x)
            {
                result.ConnectError = x;
            }
            result.Settings = Preferences?.GetSettings(locator.Location);
            if (register)
            {
                lock (_registered)
                {
                    if (!_registered.Contains(locator))
                    {
                        _registered.Add(locator);
                    }
                }
            }
            return result;
        }
    }
}
