using Common;
using Common.Collections;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Shell.Abstract;

namespace DORLERIA.Shell.Model
{
    /// <summary>
    /// The status of the Repositories given and of those the workspace knows, with
    /// IncludeAdvertisements also of those advertised; a line each.
    /// </summary>
    public class RepositoryListingInstruction : InstructionBase
    {
        public List<IRepositoryLocator> Repositories = new List<IRepositoryLocator>();

        public bool IncludeAdvertisements;

        public IEnumerable<RepositoryMonitorStatus> Results;

        public override async Task ExecuteAsync(IInstructionContext context)
        {
            RepositoryMonitor monitor = context.Collections.Repositories;
            // Given repositories come first, then the known ones, then the advertised; the ordered
            // set keeps each locator once.
            OrderedSet<IRepositoryLocator> locators = new OrderedSet<IRepositoryLocator>(Repositories.Where(r => r != null));
            locators.AddRange(monitor.Locators);
            if (IncludeAdvertisements)
            {
                RepositoryAdCollector ads = await new RepositoryAdCollector().GetAdvertisements();
                locators.AddRange(ads.Results.Select(a => RepositoryManager.Lookup(a.RepositoryURI)));
            }
            // All statuses are fetched at once; WhenAll keeps the order of locators, so the lines
            // follow it.
            Results = await Task.WhenAll(locators.Select(l => monitor.GetMonitorStatus(l)));
            foreach (RepositoryMonitorStatus status in Results)
            {
                // A reachable repository shows its quoted display name and its general access.
                context.Print(status.Location + " " + (status.ConnectError != null
                    ? "unreachable: " + status.ConnectError.Message
                    : status.DisplayName.Quote() + " " + status.Session.GeneralAccess), LogSeverity.unspecified);
            }
        }
    }
}
