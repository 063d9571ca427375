using System.Security.Cryptography.X509Certificates;

namespace Security.X509
{
    public static class X509CertificateExtensions
    {
        public static string GetQualifiedUserName(this X509Certificate2 certificate)
        {
            throw new NotSupportedException("E5399-01: X509CertificateExtensions.GetQualifiedUserName not yet joined.");
        }

        public static IEnumerable<string> GetRepositoryURIs(this X509Certificate2 certificate)
        {
            throw new NotSupportedException("E5399-01: X509CertificateExtensions.GetRepositoryURIs not yet joined.");
        }
    }
}
