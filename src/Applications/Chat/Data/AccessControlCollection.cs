namespace Applications.Chat.Data
{
    /// <summary>
    /// Access entries by user name; each With method creates Entries on first use and returns
    /// this.
    /// </summary>
    public class AccessControlCollection
    {
        public List<AccessControlEntry> Entries;

        public AccessControlCollection WithReader(string user)
        {
            return WithParticipant(user, "read");
        }

        public AccessControlCollection WithParticipant(string user, string permission)
        {
            Entries = Entries ?? new List<AccessControlEntry>();
            Entries.Add(new AccessControlEntry { UserName = user, Permission = permission });
            return this;
        }

        public AccessControlCollection WithParticipants(string permission, IEnumerable<string> users)
        {
            foreach (string user in users)
            {
                WithParticipant(user, permission);
            }
            return this;
        }
    }
}
