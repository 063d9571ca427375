using MIBEVIA.Data;

namespace MIBEVIA.Services
{
    /// <summary>
    /// Validates an account's blocks from a signed initial balance.
    /// </summary>
    public interface IAccountValidationService : IDisposable
    {
        bool AllowBailment { get; }
        IEnumerable<Amount> FinalBalance { get; }
        DateTime Timestamp { get; }
        void SetInitialBalance(IEnumerable<Amount> balance, IEnumerable<Signature> signatures);
        byte[] AcceptBlocks(Block[] blocks);
        bool AreFundsAvailable(IEnumerable<Amount> amount = null);
    }
}
