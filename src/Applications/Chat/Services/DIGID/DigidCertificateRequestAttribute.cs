using System.Security.Cryptography.X509Certificates;
using Security.X509;
using Serialization.BER;

namespace Applications.Chat.Services.DIGID
{
    /// <summary>
    /// The extensions a DIGID certificate request carries.
    /// </summary>
    public static class DigidCertificateRequestAttribute
    {
        /// <summary>
        /// The services the certificate is for: a DER SEQUENCE OF UTF8String.
        /// </summary>
        public static X509Extension CreateServiceNames(params string[] names)
        {
            return new X509Extension("1.3.6.1.4.1.64584.4656.1", BERNode.CreateSequence(names.Select(BERNode.CreateUTF8String).ToArray()).GetOuterBytes(), false);
        }

        public static X509Extension CreateRepositoryLocations(string[] locations)
        {
            return X509CertificateExtensions.CreateRepositoryExtension(locations);
        }
    }
}
