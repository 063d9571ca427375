using System.Security.Cryptography.X509Certificates;
using Serialization.BER;

namespace Security.X509
{
    /// <summary>
    /// The user name and the home repositories a certificate names.
    /// </summary>
    public static class X509CertificateExtensions
    {
        /// <summary>
        /// The repositories extension: a DER SEQUENCE OF UTF8String.
        /// </summary>
        private const string RepositoryExtensionOid = "1.3.6.1.4.1.64584.4656.2";

        /// <summary>
        /// <c>&lt;common name&gt;/&lt;Base32 key identifier&gt;</c>.
        /// </summary>
        public static string GetQualifiedUserName(this X509Certificate2 certificate)
        {
            return certificate.GetNameInfo(X509NameType.SimpleName, false) + "/" + X50XCertificate.Create(certificate).KeyID;
        }

        public static IEnumerable<string> GetRepositoryURIs(this X509Certificate2 certificate)
        {
            X509Extension extension = certificate.Extensions[RepositoryExtensionOid];
            if (extension == null)
            {
                return Enumerable.Empty<string>();
            }
            return BERNode.Parse(extension.RawData).Nodes.Select(n => n.GetUTF8String()).ToList();
        }

        public static X509Extension CreateRepositoryExtension(IEnumerable<string> locations)
        {
            BERNode sequence = BERNode.CreateSequence(locations.Select(BERNode.CreateUTF8String).ToArray());
            return new X509Extension(RepositoryExtensionOid, sequence.GetOuterBytes(), false);
        }
    }
}
