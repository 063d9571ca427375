using MIBEVIA.Messages;

namespace MIBEVIA
{
    /// <summary>
    /// A minter: JOIN registers an account, MINT makes a coin, MELT inquires or consumes one.
    /// </summary>
    public interface IMinterService
    {
        Task<JoinResponse> Join(JoinRequest request);
        Task<MintResponse> Mint(MintRequest request);
        Task<MeltResponse> Melt(MeltRequest request);
    }
}
