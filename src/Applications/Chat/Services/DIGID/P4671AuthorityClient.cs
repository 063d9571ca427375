using System.Security.Cryptography.X509Certificates;
using DORLERIA.Security.Abstract;

namespace Applications.Chat.Services.DIGID
{
    /// <summary>
    /// The client of the P4671 DIGID authority: certificates for signing requests, and the
    /// manifests of its domains.
    /// </summary>
    public class P4671AuthorityClient : DigidServiceClient
    {
        public string DomainName { get; set; }

        public override string ToString()
        {
            return GetType().Name;
        }

        public Task<X509Certificate2Collection> RequestCertificate(CertificateRequest request)
        {
            throw new NotSupportedException("E5399-01: P4671AuthorityClient.RequestCertificate not yet joined.");
        }

        public Task<byte[]> GetDomainManifest(string name)
        {
            throw new NotSupportedException("E5399-01: P4671AuthorityClient.GetDomainManifest not yet joined.");
        }
    }
}
