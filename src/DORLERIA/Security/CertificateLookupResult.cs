using Security.Context;

namespace DORLERIA.Security
{
    /// <summary>
    /// What resolving an owner name gives: the owner's security context.
    /// </summary>
    public class CertificateLookupResult
    {
        public ISecurityContext Security;
    }
}
