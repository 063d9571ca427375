using System.Security.Cryptography.X509Certificates;

namespace CUBE4265.Security
{
    /// <summary>
    /// Signs and verifies repository attachments with a certificate's RSA key. Not sealed: the
    /// MIBEVIA consensus store derives its signer from it.
    /// </summary>
    public class X509AttachmentSigner
    {
        protected X509Certificate2 Certificate { get; }

        public X509AttachmentSigner(X509Certificate2 certificate)
        {
            Certificate = certificate ?? throw new ArgumentNullException(nameof(certificate));
        }
    }
}
