namespace Applications.Chat.Data
{
    /// <summary>
    /// Disposition may hold several flags at once. KeySize is 0 when unset.
    /// </summary>
    public class CertificateStatus
    {
        public string CertificateHash;
        public string SignatureAlgorithm;
        public string KeyIdentifier;
        public int KeySize;
        public string UserName;
        public string SubjectName;
        public string IssuerName;
        public string SimpleName;
        public CertificateDisposition Disposition;
        public UriCollection RepositoryURIs;
    }
}
