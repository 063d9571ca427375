/*
 * Empty abstract WalletElement subtype; WalletTransferReport and WalletCoinTransferredTo derive
 * from it.
 */
namespace Applications.Chat.Data.Wallet.Abstract
{
    public abstract class WalletTransferForwardReport : WalletElement
    {
    }
}
