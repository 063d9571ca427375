namespace CUBE4265.Data
{
    /// <summary>
    /// Results starts null; nothing here makes it an empty list.
    /// </summary>
    public class AttachResponse
    {
        public List<AttachResult> Results;
    }
}
