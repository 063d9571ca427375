/*
 * Builds an RSA certificate request for a CN subject taken from the user name, sends it to the
 * authority client, checks the returned chain and gives back the leaf certificate with the private
 * key attached. The fluent With methods only fill the extension list and service-name set, which
 * Execute reads later. PrivateKey, UserName, AuthorityLocation and AccessToken must be set before
 * Execute, which uses them without checks.
 */
using DORLERIA.Security;
using Common;
using Common.Collections;
using Common.Stateful;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Applications.Chat.Services.DIGID
{
    /// <summary>
    /// Manage the creation of a certificate request that is to be submitted
    /// to the certificate authority. The user can supply any number
    /// of custom extensions.
    /// </summary>
    public class DigidCertificateRequest : StatefulObject
    {
        public string AccessToken { get; set; }
        public RSA    PrivateKey  { get; set; }

        /* request data */
        // name and location of certificate authority
        public string AuthorityLocation   { get; set; }
        // user name 
        public string UserName            { get; set; }
        // extra information
        public List<X509Extension> Extensions { get; }
        // service name
        public OrderedSet<string>  ServiceNames { get; }
        
        public DigidCertificateRequest()
        {
            // Both collections are created here, so the With methods and Execute can add to them
            // without null checks.
            Extensions = new ();
            ServiceNames = new ();
        }

        public DigidCertificateRequest WithExtension(X509Extension argument) 
        {
            Extensions.Add(argument); 
            return this;
        }

        public DigidCertificateRequest WithRepository(string repository) 
        {
            // A null repository leaves the request unchanged, and each non-null call adds its own
            // repository extension.
            if (repository != null) {
                Extensions.Add(DigidCertificateRequestAttribute.CreateRepositoryLocations(new string[] { repository }));
            }
            return this;
        }

        public DigidCertificateRequest WithServiceNames(params string[] names) 
        {
            if (names != null) {
                // A null array is skipped. The names are only gathered here and become one
                // extension in Execute.
                ServiceNames.AddRange(names);
            }
            return this;
        }

        // request a certificate from the authority
        public async Task<X509Certificate2Collection> Execute()
        {
            RSA rsa = this.PrivateKey;
            var subject = new X500DistinguishedName($"CN={this.UserName}", X500DistinguishedNameFlags.UseUTF8Encoding);

            X509Certificate2Collection certcol;
            using (var client = new P4671AuthorityClient())
            {
                client.AccessToken = AccessToken;
                var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // The service-name extension is added only when at least one name is present. It
                // goes in ahead of the caller's extensions.
                if (this.ServiceNames.Any()) 
                {
                    request.CertificateExtensions.Add(DigidCertificateRequestAttribute.CreateServiceNames(this.ServiceNames.ToArray()));
                }
                foreach (var extension in this.Extensions)
                {
                    request.CertificateExtensions.Add(extension);
                }
                client.Location = new Uri(this.AuthorityLocation);
                client.AccessToken = this.AccessToken;
                Trace(true, $"M4680-08: DIGID request certificate from {client.Location.ToString().Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} ...");
                certcol = await client.RequestCertificate(request);
                // The returned collection is replaced by the chain that was built, so index 0 is
                // the issued leaf.
                certcol = ValidateCertificateIssued(certcol, subject);
                var cert = certcol.Cast<X509Certificate2>().First();
                // Both sides use the single-line form, for example "CN=user1", so any change the
                // authority makes to the subject is rejected.
                if (cert.Subject != subject.Format(false))
                {
                    throw new ApplicationException($"E4680-26: certificate subject mismatch: expected {subject.Format(false)}, got {cert.Subject.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.");
                }
                // CopyWithPrivateKey returns a new certificate and throws if the key does not
                // match its public key. Writing it back to index 0 makes the collection carry the
                // key.
                cert = cert.CopyWithPrivateKey(rsa);
                certcol[0] = cert;
            }
            return certcol;
        }

        /// <summary>
        /// Builds the chain from the issued certificates, requires the leaf's subject to match the
        /// request, and returns the chain in built order.
        /// </summary>
        private X509Certificate2Collection ValidateCertificateIssued(X509Certificate2Collection certcol, X500DistinguishedName subject)
        {
            IChainValidator chain = new PfxChainValidator(certcol);
            chain.Build();
            var certificates = chain.CertificateChain;
            if (certificates.First().Subject != subject.Format(false))
            {
                throw new ApplicationException("E4812-08: certificate subject mismatch.");
            }
            // Subjects are traced from leaf to root, joined by " <- ".
            Trace(true, $"M4707-13: credential certificate list: {certificates.Select(c => c.Subject).ToSeparatorList(" <- ")}");
            return new X509Certificate2Collection(certificates);        
        }
    }
}
