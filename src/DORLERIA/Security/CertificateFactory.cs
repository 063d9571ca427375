using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Security.X509;

namespace DORLERIA.Security
{
    /// <summary>
    /// Self-signed certificates for users and devices, valid ten years.
    /// </summary>
    public static class CertificateFactory
    {
        /// <summary>
        /// The certificate with the key; the repositories extension when any is given.
        /// </summary>
        public static X509Certificate2 CreateSelfSigned(string commonName, IEnumerable<string> repositories, RSA key)
        {
            X500DistinguishedName subject = new X500DistinguishedName("CN=" + commonName, X500DistinguishedNameFlags.UseUTF8Encoding);
            CertificateRequest request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            string[] locations = (repositories ?? Enumerable.Empty<string>()).Where(r => r != null).ToArray();
            if (locations.Length != 0)
            {
                request.CertificateExtensions.Add(X509CertificateExtensions.CreateRepositoryExtension(locations));
            }
            DateTimeOffset now = DateTimeOffset.UtcNow;
            return request.CreateSelfSigned(now.AddMinutes(-5), now.AddYears(10));
        }
    }
}
