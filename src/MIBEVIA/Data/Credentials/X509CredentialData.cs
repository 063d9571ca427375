/*
 * Credential data holding raw certificate bytes in a single field.
 */
using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Data.Credentials
{
    public class X509CredentialData : CredentialData
    {
        public byte[] Content;
    }
}
