namespace CUBE4265.Data
{
    /// <summary>
    /// A repository's advertisement and the caller's session there.
    /// </summary>
    public class StatusResponse
    {
        public string DisplayName;

        public string Description;

        public string HomePageURI;

        public string LogoURI;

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

        public List<string> Services;
    }
}
