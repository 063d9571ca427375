using Common;

namespace DORLERIA.Repositories
{
    /// <summary>
    /// The repositories the program has named so far, one locator for each absolute URI, and the
    /// folder where what is read from repositories is kept.
    /// </summary>
    public class RepositoryManager
    {
        private readonly Dictionary<string, IRepositoryLocator> _locators = new Dictionary<string, IRepositoryLocator>();

        public static RepositoryManager Instance { get; } = new RepositoryManager();

        public string LocalCacheDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "DORLERIA", "cache");

        public override string ToString()
        {
            return GetType().Name;
        }

        public static IRepositoryLocator Lookup(string uri)
        {
            return Instance.GetRepositoryLocator(uri);
        }

        public IRepositoryLocator[] Locators
        {
            get
            {
                lock (_locators)
                {
                    return _locators.Values.ToArray();
                }
            }
        }

        /// <summary>
        /// The same locator for the same URI; null or blank gives null, and a URI that is not
        /// absolute an ArgumentException.
        /// </summary>
        public IRepositoryLocator GetRepositoryLocator(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri))
            {
                return null;
            }
            if (!Uri.TryCreate(uri.Trim(), UriKind.Absolute, out Uri location))
            {
                throw new ArgumentException("E5312-01: repository URI " + uri.Quote() + " is not an absolute URI.");
            }
            lock (_locators)
            {
                if (!_locators.TryGetValue(location.AbsoluteUri, out IRepositoryLocator result))
                {
                    _locators[location.AbsoluteUri] = result = new RepositoryLocator(location.AbsoluteUri);
                }
                return result;
            }
        }
    }
}
