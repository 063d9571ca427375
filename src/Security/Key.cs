using System.Security.Cryptography;

namespace Security
{
    /// <summary>
    /// A public key, as a security protocol takes it for a parameter.
    /// </summary>
    public class Key
    {
        public Key(RSA publicKey)
        {
            PublicKey = publicKey;
        }

        public RSA PublicKey { get; }
    }
}
