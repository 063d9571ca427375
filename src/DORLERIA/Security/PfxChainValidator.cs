using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security
{
    /// <summary>
    /// Builds the chain of a certificate collection from its end entity (the member that issued
    /// no other) to a self-signed member of it, which is the only trusted root; no revocation
    /// check.
    /// </summary>
    public class PfxChainValidator : IChainValidator
    {
        private readonly X509Certificate2Collection _certificates;

        public PfxChainValidator(X509Certificate2Collection certificates)
        {
            _certificates = certificates;
        }

        public X509Certificate2[] CertificateChain { get; private set; }

        public void Build()
        {
            X509Certificate2[] members = _certificates.Cast<X509Certificate2>().ToArray();
            // The end entity is the member whose subject is no other member's issuer. A lone
            // self-signed certificate is its own end entity and its own root.
            X509Certificate2 leaf = members.FirstOrDefault(c => !members.Any(o => o != c && o.Issuer == c.Subject))
                ?? throw new CryptographicException("E5363-01: certificate chain not valid: no end entity.");
            using (X509Chain chain = new X509Chain())
            {
                // Trusts only the self-signed members added below, never the system's root store.
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                foreach (X509Certificate2 member in members)
                {
                    if (member.Subject == member.Issuer)
                    {
                        chain.ChainPolicy.CustomTrustStore.Add(member);
                    }
                    else if (member != leaf)
                    {
                        chain.ChainPolicy.ExtraStore.Add(member);
                    }
                }
                if (!chain.Build(leaf))
                {
                    throw new CryptographicException("E5363-01: certificate chain not valid: "
                        + string.Join(", ", chain.ChainStatus.Select(s => s.Status)) + ".");
                }
                // Ordered from the leaf to the root.
                CertificateChain = chain.ChainElements.Select(e => e.Certificate).ToArray();
            }
        }
    }
}
