namespace DORLERIA.Security.Data
{
    /// <summary>
    /// Plain fields describing one credential's status, for display.
    /// </summary>
    public class SecurityStatusResult
    {
        public string KeyID;
        public string UserName;
        public string CommonName;
        public string Disposition;
        public string RepositoryURI;
        public bool HasPrivateKey;
        public string CertHashString;
    }
}
