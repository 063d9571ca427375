using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Consensus;

namespace MIBEVIA
{
    /// <summary>
    /// The consensus store: signed attachments under 32-byte consensus keys.
    /// </summary>
    public interface IConsensusSystem
    {
        /// <summary>
        /// An omitted timestamp passes default(DateTime), which is DateTime.MinValue. An omitted
        /// reader passes null.
        /// </summary>
        Task Attach(byte[] consensuskey, ConsensusAttachment attachment, DateTime timestamp = default, string reader = null);
        Task<AccountRegistration> QueryAccountRegistration(byte[] consensuskey);
        Task<AccountState> QueryAccountState(byte[] consensuskey);
        Task<CoinAttachment> QueryCoin(byte[] coinanchor);
        /// <summary>
        /// Called with no argument, anchor is null.
        /// </summary>
        Task<ServiceMembership> QueryServiceMembership(byte[] anchor = null);
    }
}
