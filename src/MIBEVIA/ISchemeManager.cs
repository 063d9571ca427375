using MIBEVIA.Data.Network;
using MIBEVIA.Data.Services;
using MIBEVIA.Schemes;
using MIBEVIA.Security;

namespace MIBEVIA
{
    /// <summary>
    /// A voucher scheme as its web site gives it: the manifest, the service endpoints and
    /// credentials, and service registration.
    /// </summary>
    public interface ISchemeManager
    {
        string SchemeURI { get; }
        Task<ISchemeManifest> GetManifest();
        Task<string[]> GetEndpoints();
        Task<ICredential> LookupCredential(byte[] keyid);
        Task<ServiceRegistrationResponse> RegisterService(ICredential credential, ServiceKind kind);
        Task<bool> IsBailmentAccount(byte[] accountidentifier);
    }
}
