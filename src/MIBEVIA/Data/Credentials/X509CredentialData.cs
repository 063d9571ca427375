using Common.Serialization.MessagePack;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Serialization;

namespace MIBEVIA.Data.Credentials
{
    /// <summary>
    /// Credential that carries an X.509 certificate as raw bytes in Content.
    /// </summary>
    public class X509CredentialData : CredentialData
    {
        public byte[] Content;
    }
}
