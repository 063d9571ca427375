using System.Security.Cryptography.X509Certificates;
using Common;
using DORLERIA.Configuration;
using DORLERIA.Security.Data;
using Security.Context;
using Security.Interfaces.Passwords;

namespace DORLERIA.Security
{
    /// <summary>
    /// Credentials as PKCS#12 files, <c>&lt;CredentialDirectory&gt;/&lt;Name&gt;.pfx</c>, or in
    /// the system's certificate store; every key is loaded exportable.
    /// </summary>
    public class PfxProtectionService : IAONProtectionService, ISecurityTransfer
    {
        /// <summary>
        /// Exportable so that Save and Export can write the private key out again.
        /// </summary>
        private const X509KeyStorageFlags Flags = X509KeyStorageFlags.Exportable;

        public override string ToString()
        {
            return GetType().Name;
        }

        private static string GetPassword(IPasswordHandle handle)
        {
            string text = null;
            // A null handle gives a null password, which reads and writes PKCS#12 with no
            // password.
            handle?.GetPlainText(out text);
            return text;
        }

        private static string GetPath(string name)
        {
            return Path.Combine(DORLERIAConfiguration.CredentialDirectory, name + ".pfx");
        }

        private static X509Store OpenStore(bool machine, OpenFlags flags)
        {
            X509Store store = new X509Store(StoreName.My, machine ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
            store.Open(flags);
            return store;
        }

        /// <summary>
        /// From the PKCS#12 content if given, else from the store if asked, else from the file
        /// Name names (a path, or a name in the credential directory).
        /// </summary>
        public ISecurityContext OpenCredential(CredentialParameters parameters)
        {
            X509Certificate2Collection chain;
            string password = GetPassword(parameters.Password);
            // Content wins over UseStore, and UseStore wins over Name, whatever else is set.
            if (parameters.Pkcs12Content != null)
            {
                chain = X509CertificateLoader.LoadPkcs12Collection(parameters.Pkcs12Content, password, Flags);
            }
            else if (parameters.UseStore)
            {
                using (X509Store store = OpenStore(parameters.UseMachineStore, OpenFlags.ReadOnly))
                {
                    // Only certificates with a private key count. CertHash, when set, wins over
                    // Name and is matched ignoring case. Name must equal the simple name exactly.
                    // Among several matches the one expiring last is taken.
                    X509Certificate2 found = store.Certificates.Cast<X509Certificate2>()
                        .Where(c => c.HasPrivateKey)
                        .Where(c => parameters.CertHash != null
                            ? string.Equals(c.GetCertHashString(), parameters.CertHash, StringComparison.OrdinalIgnoreCase)
                            : c.GetNameInfo(X509NameType.SimpleName, false) == parameters.Name)
                        .OrderByDescending(c => c.NotAfter)
                        .FirstOrDefault()
                        ?? throw new FileNotFoundException("E5361-02: credential " + (parameters.CertHash ?? parameters.Name).Quote() + " was not found in the certificate store.");
                    // Only the found certificate, not its issuers, goes into the chain.
                    chain = new X509Certificate2Collection(found);
                }
            }
            else if (parameters.Name != null)
            {
                // An existing file path is taken as given; otherwise Name is looked up as
                // <CredentialDirectory>/<Name>.pfx.
                string path = File.Exists(parameters.Name) ? parameters.Name : GetPath(parameters.Name);
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException("E5361-03: credential " + parameters.Name.Quote() + " was not found.", path);
                }
                chain = X509CertificateLoader.LoadPkcs12CollectionFromFile(path, password, Flags);
            }
            else
            {
                throw new ArgumentException("E5361-04: a credential needs its content, a store or a name.");
            }
            // Keeps the parameters with the context, so a later Save can use the same name and
            // password.
            return new X509SecurityContext(chain, parameters);
        }

        public ISecurityContext OpenCredential(X509Certificate2Collection certificates)
        {
            // The collection is wrapped as given, with whatever keys it carries.
            return new X509SecurityContext(certificates);
        }

        public ISecurityContext OpenCredential(X509Certificate2 certificate)
        {
            return new X509SecurityContext(new X509Certificate2Collection(certificate));
        }

        /// <summary>
        /// Into the store if asked, else into the file named by Name in the credential directory.
        /// </summary>
        public void Save(ISecurityContext security, CredentialParameters parameters)
        {
            // A credential without its private key cannot be saved or exported, so both Save and
            // Export refuse it.
            if (!security.HasPrivateKey)
            {
                throw new InvalidOperationException("E5361-05: credential " + security.UserName.Quote() + " holds no private key to save.");
            }
            if (parameters.UseStore)
            {
                using (X509Store store = OpenStore(parameters.UseMachineStore, OpenFlags.ReadWrite))
                {
                    store.Add(security.GetX509Certificate2(true));
                }
                return;
            }
            if (string.IsNullOrEmpty(parameters.Name))
            {
                throw new ArgumentException("E5361-06: a credential file needs a name.");
            }
            Directory.CreateDirectory(DORLERIAConfiguration.CredentialDirectory);
            // Overwrites any file of that name; the whole collection is written, protected by the
            // password if one is given.
            File.WriteAllBytes(GetPath(parameters.Name), security.GetX509CertificateCollection().Export(X509ContentType.Pkcs12, GetPassword(parameters.Password)));
        }

        public Task<byte[]> Export(ISecurityContext security, SecurityExportParameters parameters)
        {
            if (!security.HasPrivateKey)
            {
                throw new InvalidOperationException("E5361-08: credential " + security.UserName.Quote() + " holds no private key to export.");
            }
            // Exports the whole collection as PKCS#12, protected by the password when one is
            // given.
            return Task.FromResult(security.GetX509CertificateCollection().Export(X509ContentType.Pkcs12, GetPassword(parameters.Password)));
        }
    }
}
