/*
 * Presents a security context as a VX credential with an X.509 view. Every property reads the
 * context again on each access, so the certificate is fetched anew for NotBefore, NotAfter and
 * ServiceKind.
 */
using DORLERIA.Security;

using Common;

using Security.Context;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using MIBEVIA.Converters;
using MIBEVIA.Data.Network;
using MIBEVIA.Security;

namespace Applications.Chat.Services.Wallet.VX
{
    internal class VxCredentialAdapter : ICredential, ICredentialX509
    {
        protected ISecurityContext Security { get; }

        public X509Certificate2 Certificate => Security.GetX509Certificate2(false);

        /// <summary>
        /// The context's Base32 key identifier text is decoded into raw bytes.
        /// </summary>
        public byte[] KeyIdentifier => Common.Base32Encoding.GetBytes(Security.KeyIdentifier);

        public string DisplayName => Security.CommonName;

        public DateTime NotBefore => this.Certificate.NotBefore;

        public DateTime NotAfter => this.Certificate.NotAfter;

        public byte[] RawData => Security.GetEncodedCertificate();

        /// <summary>
        /// Falls back to unspecified when the certificate has no service-kind extension.
        /// </summary>
        public ServiceKind ServiceKind => this.Certificate.GetServiceKindExtension()?.ServiceKind ?? ServiceKind.unspecified;

        public VxCredentialAdapter(ISecurityContext security)
        {
            this.Security = security ?? throw new ArgumentNullException(nameof(security));
        }
    }
}
