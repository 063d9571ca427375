using MIBEVIA.Data.Abstract;
using MIBEVIA.Schemes;
using MIBEVIA.Security;

namespace MIBEVIA
{
    /// <summary>
    /// The services of a scheme as an account or a service sees them: its minters, validators and
    /// consensus store.
    /// </summary>
    public interface ISchemeService
    {
        ISchemeManager Scheme { get; }
        IConsensusSystem Consensus { get; }
        ISchemeManifest Manifest { get; }
        Task<IMinterService> SelectMinter();
        Task<IValidatorService[]> SelectValidators();
        Task<ICredential> CredentialLookup(CredentialData argument);
    }
}
