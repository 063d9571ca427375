namespace DORLERIA.Repositories.Data
{
    /// <summary>
    /// A repository's answer to a status inquiry, as one user sees it.
    /// </summary>
    public class RepositorySessionStatus
    {
        public string DisplayName;

        public string SessionIdentifier;

        public byte[] StorageKey;

        public string Implementation;

        public string Owner;

        public string UserName;

        /// <summary>
        /// Read, Write or Owner.
        /// </summary>
        public string GeneralAccess;

        public long AssertedQuota;

        public long ActiveQuota;

        public long BSPurchased;

        public long BSUsed;

        public bool IsConnected;

        public Exception Error;

        public List<string> RepositoryServices;

        public bool CanWrite()
        {
            return IsConnected && (GeneralAccess == "Write" || GeneralAccess == "Owner");
        }
    }
}
