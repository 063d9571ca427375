using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Messages;
using MIBEVIA.Services;

namespace MIBEVIA
{
    /// <summary>
    /// A voucher account: a signed chain of blocks with its balance.
    /// </summary>
    public interface IVoucherAccount
    {
        byte[] AccountIdentifier { get; }
        IEnumerable<ManifestItem> ManifestItems { get; set; }
        IEnumerable<Amount> Balance { get; }
        string SchemeURI { get; }
        long Sequence { get; }
        Task Open();
        /// <summary>
        /// With no filter given, null is passed as the filter.
        /// </summary>
        IEnumerable<IBlockInfo> GetBlocks(Func<IBlockInfo, bool> filter = null);
        Task<TransferMessage> Receive(TransferMessage message, bool decodeonly = false);
        /// <summary>
        /// Called with no arguments, amount is an empty array, not null.
        /// </summary>
        Task<TransferMessage> Transfer(params Amount[] amount);
        Task<TransferMessage> Transfer(IEnumerable<ReferenceElement> references, IEnumerable<Amount> amount);
    }
}
