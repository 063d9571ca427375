/*
 * Credential data holding a key identifier, shown as KEYID(...) with its bytes rendered by
 * To20String.
 */
using Common;
using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Data.Credentials
{
    public class SubjectKeyIdentifierData : CredentialData
    {
        public byte[] KeyIdentifier;

        public override string ToString()
        {
            return "KEYID(" + KeyIdentifier.To20String() + ")";
        }
    }
}
