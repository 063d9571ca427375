namespace CUBE4265.Data
{
    /// <summary>
    /// Which attachments of an anchor a query returns: of the content type and index, and with
    /// Before set, only those updated before it.
    /// </summary>
    public class QueryParameters
    {
        public QueryDirection Direction;

        public string ContentType;

        public string ContentIndex;

        public DateTime Before;
    }
}
