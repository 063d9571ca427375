using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MIBEVIA.Data.Network;
using MIBEVIA.Security;

namespace Security.Tests
{
    /// <summary>
    /// Self-signed RSA certificates with their private keys, valid from a day ago for a year.
    /// </summary>
    internal static class TestCertificates
    {
        public static X509Certificate2 Create(string subject, ServiceKind kind = ServiceKind.unspecified)
        {
            CertificateRequest request = new CertificateRequest(subject, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (kind != ServiceKind.unspecified)
            {
                request.CertificateExtensions.Add(new ServiceKindExtension(kind, false));
            }
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        }
    }
}
