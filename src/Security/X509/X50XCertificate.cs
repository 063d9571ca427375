using System.Security.Cryptography.X509Certificates;
using Common;
using Serialization.BER;

namespace Security.X509
{
    /// <summary>
    /// A certificate's key identifier: the SHA-1 of its DER SubjectPublicKeyInfo, in Base32.
    /// </summary>
    public class X50XCertificate
    {
        private X50XCertificate(X509Certificate2 certificate)
        {
            KeyID = BERNode.Parse(certificate.RawData).Nodes[0].Nodes[6].GetOuterBytes().ToSHA1().ToBase32();
        }

        public string KeyID { get; }

        public static X50XCertificate Create(X509Certificate2 certificate)
        {
            return new X50XCertificate(certificate);
        }
    }
}
