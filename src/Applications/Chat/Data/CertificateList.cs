namespace Applications.Chat.Data
{
    /// <summary>
    /// Certificates of a chain, end entity first.
    /// </summary>
    public class CertificateList
    {
        public List<CertificateStatus> Certificates;

        public CertificateList WithCertificate(CertificateStatus status)
        {
            Certificates = Certificates ?? new List<CertificateStatus>();
            Certificates.Add(status);
            return this;
        }
    }
}
