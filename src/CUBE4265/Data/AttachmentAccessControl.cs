namespace CUBE4265.Data
{
    /// <summary>
    /// Who may read an attachment; none listed means anyone.
    /// </summary>
    public class AttachmentAccessControl
    {
        public List<AttachmentAccessEntry> Entries = new List<AttachmentAccessEntry>();
    }
}
