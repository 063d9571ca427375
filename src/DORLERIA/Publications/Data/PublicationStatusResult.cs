namespace DORLERIA.Publications.Data
{
    /// <summary>
    /// History is null unless it is set; nothing here initializes it.
    /// </summary>
    public class PublicationStatusResult
    {
        public string PublicationIdentifier;
        public List<PublicationHistoryRecord> History;
    }
}
