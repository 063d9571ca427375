namespace CUBE4265.Data
{
    /// <summary>
    /// Privilege defaults to Read, the enum's only and zero value.
    /// </summary>
    public class AttachmentAccessEntry
    {
        public string Principal;

        public AccessPrivilege Privilege;
    }
}
