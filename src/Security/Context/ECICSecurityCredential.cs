using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DORLERIA.Security.Data;
using Security.Interfaces;
using Security.Interfaces.KeyStores;

namespace Security.Context
{
    /// <summary>
    /// An identity of the ECIC exchange: this device's (with its key) or the remote one's
    /// (public). It is its own principal, and serves the protocol and key loading.
    /// </summary>
    public class ECICSecurityCredential : X509SecurityContext, ISecurityPrincipal, ISecurityProtocolServerFactory, IKeyStoreLoad
    {
        public ECICSecurityCredential(X509Certificate2Collection certificates, CredentialParameters parameters = null)
            : base(certificates, parameters)
        {
        }

        public ISecurityPrincipal Principal => this;

        public T GetService<T>() where T : class
        {
            return this as T;
        }

        public ISecurityProtocolTerminal CreateServer()
        {
            return new ECICProtocolTerminal();
        }

        public Key LoadKey(byte[] data)
        {
            if (data == null)
            {
                return null;
            }
            RSA rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(data, out _);
            return new Key(rsa);
        }
    }
}
