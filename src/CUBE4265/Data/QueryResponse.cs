namespace CUBE4265.Data
{
    /// <summary>
    /// A page of attachments, the newest first.
    /// </summary>
    public class QueryResponse
    {
        public List<AttachResult> Attachments;
    }
}
