using Common;
using DORLERIA.Repositories.Data;

namespace DORLERIA.Repositories
{
    /// <summary>
    /// What the repositories named so far advertise to anyone; those that cannot be reached are
    /// left out.
    /// </summary>
    public class RepositoryAdCollector
    {
        /// <summary>
        /// Null until GetAdvertisements has run once; each run replaces the list.
        /// </summary>
        public List<RepositoryAdResult> Results { get; private set; }

        public override string ToString()
        {
            return GetType().Name;
        }

        public async Task<RepositoryAdCollector> GetAdvertisements()
        {
            // All locators are asked at once. Each failure is caught inside GetAdvertisement, so
            // WhenAll never faults and a failure shows up as a null.
            RepositoryAdResult[] found = await Task.WhenAll(RepositoryManager.Instance.Locators.Select(GetAdvertisement));
            // Drops the unreachable repositories, so the list may be shorter than the locator list
            // or empty.
            Results = found.Where(r => r != null).ToList();
            return this;
        }

        private static async Task<RepositoryAdResult> GetAdvertisement(IRepositoryLocator locator)
        {
            try
            {
                // Connects with no security context, so the repository is asked only for what it
                // shows to anyone.
                var status = await locator.Connect(null).Status(null);
                return new RepositoryAdResult
                {
                    DisplayName = status.DisplayName,
                    Description = status.Description,
                    RepositoryURI = locator.Location,
                    HomePageURI = status.HomePageURI,
                    LogoURI = status.LogoURI,
                    Services = (status.Services ?? new List<string>()).Select(s => new RepositoryServiceAd { ServiceKind = s }).ToList()
                };
            }
            catch (Exception x)
            {
                // A repository that fails only logs a warning, so one bad location cannot stop the
                // rest.
                Log.CreateWarning().WithHeader("W5312-04: repository {0} gave no advertisement: {1}", locator.Location, x.Message).Submit();
                return null;
            }
        }
    }
}
