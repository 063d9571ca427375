using System.Security.Cryptography.X509Certificates;

namespace Security.X509
{
    public class X50XCertificate
    {
        /// <summary>
        /// Base32 of the SHA-1 of the certificate's DER SubjectPublicKeyInfo.
        /// </summary>
        public string KeyID { get; }

        public static X50XCertificate Create(X509Certificate2 certificate)
        {
            throw new NotSupportedException("E5399-01: X50XCertificate.Create not yet joined.");
        }
    }
}
