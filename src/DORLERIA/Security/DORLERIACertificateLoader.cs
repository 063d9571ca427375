using System.Security.Cryptography.X509Certificates;
using DORLERIA.Manifest;
using Security.Context;

namespace DORLERIA.Security
{
    public static class DORLERIACertificateLoader
    {
        /// <summary>
        /// The public context of the certificate a user manifest's folder holds,
        /// <c>certificate.cer</c>.
        /// </summary>
        public static async Task<ISecurityContext> LoadCertificate(ICollectionManager collections, IManifestEntry entry)
        {
            // Copied to memory first because the loader takes bytes, not a stream.
            using (Stream content = await entry.ReadContent("certificate.cer"))
            using (MemoryStream memory = new MemoryStream())
            {
                await content.CopyToAsync(memory);
                // A .cer file holds no private key, so the context can only check or encrypt,
                // never sign.
                return collections.Protection.OpenCredential(new X509Certificate2Collection(X509CertificateLoader.LoadCertificate(memory.ToArray())));
            }
        }
    }
}
