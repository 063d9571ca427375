/*
 * Empty base class shared by the key-identifier and X.509 credential data types.
 */
namespace MIBEVIA.Data.Abstract
{
    public abstract class CredentialData
    {
    }
}
