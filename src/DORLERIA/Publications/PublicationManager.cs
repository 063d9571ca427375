using DORLERIA.Publications.Data;

namespace DORLERIA.Publications
{
    /// <summary>
    /// The publications the user made, and what their repositories report of others.
    /// </summary>
    public class PublicationManager : IPublicationManager
    {
        private readonly ICollectionManager _workspace;

        public PublicationManager(ICollectionManager workspace)
        {
            _workspace = workspace;
        }

        public override string ToString()
        {
            return GetType().Name;
        }

        public Task<PublicationStatusResult> Report(string pid, PublicationEventKind kind, PublicationReportParameters parameters)
        {
            throw new NotSupportedException("E5399-01: PublicationManager.Report not yet joined.");
        }

        public Task<PublicationStatusRecord> Search(string uri)
        {
            throw new NotSupportedException("E5399-01: PublicationManager.Search not yet joined.");
        }
    }
}
