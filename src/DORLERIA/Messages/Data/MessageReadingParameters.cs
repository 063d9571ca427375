namespace DORLERIA.Messages.Data
{
    /// <summary>
    /// Which of the user's messages to read: those matching every filter, sorted by SortingKey
    /// (PublicationTime when none), a page of Fetch from Offset.
    /// </summary>
    public class MessageReadingParameters
    {
        public int Offset;

        public int Fetch;

        public string SortingKey;

        public bool Descending;

        public List<MessageReadingFilter> Filters;
    }
}
