using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CUBE4265.Security
{
    /// <summary>
    /// Signs with a certificate's RSA key (SHA-256, PKCS#1); verifying needs only the public key.
    /// </summary>
    public class X509AttachmentSigner : IAttachmentSigner
    {
        public X509AttachmentSigner(X509Certificate2 certificate)
        {
            Certificate = certificate ?? throw new ArgumentNullException(nameof(certificate));
        }

        public X509Certificate2 Certificate { get; }

        public byte[] Sign(byte[] data)
        {
            // A certificate without an RSA private key throws here, before any signing. The key
            // object is disposed after each signature.
            using (RSA rsa = Certificate.GetRSAPrivateKey() ?? throw new CryptographicException("E5311-01: certificate " + Certificate.Subject + " holds no private RSA key to sign with."))
            {
                return rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        public bool Verify(byte[] data, byte[] signature)
        {
            using (RSA rsa = Certificate.GetRSAPublicKey())
            {
                // A certificate without an RSA public key, or a null signature, gives false
                // instead of throwing.
                return rsa != null && signature != null && rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
    }
}
