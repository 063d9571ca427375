namespace Applications.Chat.Data
{
    /// <summary>
    /// A user's permission ("read", "write", "recipient", "owner"); Status tells how a merge
    /// treated the entry.
    /// </summary>
    public class AccessControlEntry
    {
        public string UserName;
        public string Permission;
        public string Status;

        public AccessControlEntry()
        {
        }

        public AccessControlEntry(AccessControlEntry other)
        {
            UserName = other.UserName;
            Permission = other.Permission;
            Status = other.Status;
        }
    }
}
