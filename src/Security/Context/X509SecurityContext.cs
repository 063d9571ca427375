using System.Security.Cryptography.X509Certificates;
using DORLERIA.Security.Data;
using Security.X509;

namespace Security.Context
{
    /// <summary>
    /// A certificate chain, its end entity first: the member with a private key (the one that
    /// issued no other, if several have a key), else the member that issued no other. Keeps a copy of the parameters it was opened with, if any.
    /// </summary>
    public class X509SecurityContext : ISecurityContext, ICredential
    {
        /// <summary>
        /// _chain[0] is always the leaf. The array holds every certificate given, each once.
        /// </summary>
        private readonly X509Certificate2[] _chain;

        public X509SecurityContext(X509Certificate2Collection certificates, CredentialParameters parameters = null)
        {
            List<X509Certificate2> members = certificates.Cast<X509Certificate2>().ToList();
            // True when no other member names this certificate's subject as its issuer, so it ends
            // a chain.
            Func<X509Certificate2, bool> issuedNone = c => !members.Any(o => o != c && o.Issuer == c.Subject);
            // Preference order: a keyed end of chain, then any keyed member, then any end of
            // chain. An empty collection throws.
            X509Certificate2 leaf = members.FirstOrDefault(c => c.HasPrivateKey && issuedNone(c))
                ?? members.FirstOrDefault(c => c.HasPrivateKey)
                ?? members.FirstOrDefault(issuedNone)
                ?? throw new ArgumentException("E5361-01: a security context needs a certificate.");
            List<X509Certificate2> chain = new List<X509Certificate2> { leaf };
            members.Remove(leaf);
            X509Certificate2 issuer;
            // Climbs by matching issuer to subject. It stops at a self-issued certificate, so a
            // root cannot loop, or when the issuer is absent.
            while (chain[^1].Subject != chain[^1].Issuer && (issuer = members.FirstOrDefault(c => c.Subject == chain[^1].Issuer)) != null)
            {
                chain.Add(issuer);
                members.Remove(issuer);
            }
            // Members off the leaf's path follow in their given order.
            chain.AddRange(members);
            _chain = chain.ToArray();
            if (parameters != null)
            {
                // The values go into a new object, so later reassigning the caller's properties
                // leaves Parameters unchanged.
                Parameters = new CredentialParameters
                {
                    Name = parameters.Name,
                    Password = parameters.Password,
                    CertHash = parameters.CertHash,
                    UseStore = parameters.UseStore,
                    UseMachineStore = parameters.UseMachineStore,
                    Pkcs12Content = parameters.Pkcs12Content,
                };
            }
        }

        private X509Certificate2 Leaf => _chain[0];

        public string UserName => Leaf.GetQualifiedUserName();

        public string CommonName => Leaf.GetNameInfo(X509NameType.SimpleName, false);

        public string KeyIdentifier => X50XCertificate.Create(Leaf).KeyID;

        public bool HasPrivateKey => Leaf.HasPrivateKey;

        /// <summary>
        /// Every credential is loaded exportable.
        /// </summary>
        public bool IsExportable => HasPrivateKey;

        public CredentialParameters Parameters { get; }

        public override string ToString()
        {
            return GetType().Name + " " + UserName;
        }

        public X509Certificate2 GetX509Certificate2(bool withkey = false)
        {
            // withkey only demands that the leaf has a key. The same leaf is returned either way.
            if (withkey && !Leaf.HasPrivateKey)
            {
                throw new InvalidOperationException("E5361-07: credential " + UserName + " holds no private key.");
            }
            return Leaf;
        }

        public byte[] GetEncodedCertificate()
        {
            return Leaf.RawData;
        }

        public X509Certificate2Collection GetX509CertificateCollection()
        {
            // A new collection on each call, with the leaf first.
            return new X509Certificate2Collection(_chain);
        }

        public string GetCertHashString()
        {
            return Leaf.GetCertHashString();
        }

        public IEnumerable<string> GetRepositoryURIs()
        {
            return Leaf.GetRepositoryURIs();
        }
    }
}
