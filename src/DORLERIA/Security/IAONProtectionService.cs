using System.Security.Cryptography.X509Certificates;
using DORLERIA.Security.Data;
using Security.Context;

namespace DORLERIA.Security
{
    /// <summary>
    /// Opens and saves credentials; PfxProtectionService keeps them in PKCS#12 files or the
    /// certificate store.
    /// </summary>
    public interface IAONProtectionService
    {
        ISecurityContext OpenCredential(CredentialParameters parameters);

        ISecurityContext OpenCredential(X509Certificate2Collection certificates);

        void Save(ISecurityContext security, CredentialParameters parameters);
    }
}
