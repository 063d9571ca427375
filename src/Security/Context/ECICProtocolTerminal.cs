using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Security.Interfaces;
using Serialization.BER;

namespace Security.Context
{
    /// <summary>
    /// The device's side of the ECIC exchange: a challenge, then the reply that proves the remote
    /// identity by the key of the pairing code's commitment. The reply is the DER
    /// <c>SEQUENCE { OCTET STRING identityCert, OCTET STRING signature }</c>, the signature (RSA
    /// PKCS#1, SHA-256) over the challenge followed by the identity certificate.
    /// </summary>
    public class ECICProtocolTerminal : ISecurityProtocolTerminal
    {
        private Key _commitment;

        private byte[] _challenge;

        private ECICSecurityCredential _remote;

        public SecurityProtocolDisposition Disposition { get; private set; }

        /// <summary>
        /// Null gives the challenge; the reply to it gives null, and the disposition says whether
        /// it proved the remote identity.
        /// </summary>
        public object Process(object input)
        {
            if (input == null)
            {
                _challenge = RandomNumberGenerator.GetBytes(32);
                Disposition = SecurityProtocolDisposition.pending;
                return _challenge;
            }
            Disposition = SecurityProtocolDisposition.failed;
            if (_commitment != null && _challenge != null && input is byte[] reply)
            {
                BERNode node = BERNode.Parse(reply);
                byte[] certificate = node.Nodes[0].Value;
                if (_commitment.PublicKey.VerifyData(_challenge.Concat(certificate).ToArray(), node.Nodes[1].Value, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    _remote = new ECICSecurityCredential(new X509Certificate2Collection(X509CertificateLoader.LoadCertificate(certificate)));
                    Disposition = SecurityProtocolDisposition.ready;
                }
            }
            return null;
        }

        public object GetResult(string name)
        {
            return name == "Remote" ? _remote : null;
        }

        public void SetParameter(string name, object value)
        {
            if (name == "InjectedCommitment")
            {
                _commitment = value as Key;
            }
        }
    }
}
