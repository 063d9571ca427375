using DORLERIA.Manifest;
using Security.Context;

namespace DORLERIA.Security
{
    public static class DORLERIACertificateLoader
    {
        /// <summary>
        /// The public security context of the certificate a user manifest's folder holds.
        /// </summary>
        public static Task<ISecurityContext> LoadCertificate(ICollectionManager collections, IManifestEntry entry)
        {
            throw new NotSupportedException("E5399-01: DORLERIACertificateLoader.LoadCertificate not yet joined.");
        }
    }
}
