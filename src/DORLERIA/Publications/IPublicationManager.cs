using DORLERIA.Publications.Data;

namespace DORLERIA.Publications
{
    /// <summary>
    /// What is known of publications, and events reported on them.
    /// </summary>
    public interface IPublicationManager
    {
        Task<PublicationStatusResult> Report(string pid, PublicationEventKind kind, PublicationReportParameters parameters);

        /// <summary>
        /// The publication with the identifier, or null.
        /// </summary>
        Task<PublicationStatusRecord> Search(string uri);
    }
}
