using System.Security.Cryptography.X509Certificates;

namespace Security.Context
{
    /// <summary>
    /// A user's certificate chain, with the private key where it is held. UserName is the
    /// qualified user name, <c>&lt;common name&gt;/&lt;Base32 key identifier&gt;</c>.
    /// </summary>
    public interface ISecurityContext
    {
        string UserName { get; }

        string CommonName { get; }

        string KeyIdentifier { get; }

        bool HasPrivateKey { get; }

        bool IsExportable { get; }

        X509Certificate2 GetX509Certificate2(bool withkey = false);

        byte[] GetEncodedCertificate();

        /// <summary>
        /// The chain, its end entity first.
        /// </summary>
        X509Certificate2Collection GetX509CertificateCollection();

        string GetCertHashString();

        IEnumerable<string> GetRepositoryURIs();
    }
}
