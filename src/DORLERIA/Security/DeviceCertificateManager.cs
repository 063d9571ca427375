using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common;
using DORLERIA.Configuration;
using Security.Context;
using Security.Interfaces;

namespace DORLERIA.Security
{
    /// <summary>
    /// This device's identity, <c>&lt;SecurityDirectory&gt;/device.pfx</c> (no password), made on
    /// first use when missing; and the public contexts of the identities it meets.
    /// </summary>
    public class DeviceCertificateManager
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode loads or makes the device identity once per process,
        /// even when threads race for it.
        /// </summary>
        private static readonly Lazy<ECICSecurityCredential> _device = new Lazy<ECICSecurityCredential>(LoadDeviceCertificate);

        public static DeviceCertificateManager Instance { get; } = new DeviceCertificateManager();

        public static ECICSecurityCredential DeviceCertificate => _device.Value;

        public override string ToString()
        {
            return GetType().Name;
        }

        /// <summary>
        /// The chain of a principal that is a security context, without its keys.
        /// </summary>
        public ISecurityContext OpenCredential(ISecurityPrincipal principal)
        {
            // Only security contexts carry certificates; any other principal throws.
            if (principal is ISecurityContext security)
            {
                X509Certificate2Collection chain = new X509Certificate2Collection();
                foreach (X509Certificate2 certificate in security.GetX509CertificateCollection())
                {
                    // Reloaded from RawData, which holds only the encoded certificate, so the
                    // copies carry no private key.
                    chain.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
                }
                return new X509SecurityContext(chain);
            }
            throw new NotSupportedException("E5364-03: principal [" + principal + "] is no security context.");
        }

        private static ECICSecurityCredential LoadDeviceCertificate()
        {
            string directory = DORLERIAConfiguration.SecurityDirectory;
            // Without a SecurityDirectory the identity is never saved, and every process makes a
            // new one.
            string path = directory == null ? null : Path.Combine(directory, "device.pfx");
            if (path != null && File.Exists(path))
            {
                return new ECICSecurityCredential(X509CertificateLoader.LoadPkcs12CollectionFromFile(path, null, X509KeyStorageFlags.Exportable));
            }
            RSA key = RSA.Create(2048);
            // The name comes from the public key's hash: "device-" plus the first 16 characters,
            // lower-cased. The same key therefore always gives the same name.
            string name = "device-" + key.ExportSubjectPublicKeyInfo().ToSHA1().ToBase32().Substring(0, 16).ToLowerInvariant();
            X509Certificate2 certificate = CertificateFactory.CreateSelfSigned(name, null, key);
            if (path != null)
            {
                Directory.CreateDirectory(directory);
                File.WriteAllBytes(path, certificate.Export(X509ContentType.Pkcs12));
            }
            return new ECICSecurityCredential(new X509Certificate2Collection(certificate));
        }
    }
}
