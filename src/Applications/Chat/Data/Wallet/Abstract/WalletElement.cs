/*
 * Empty abstract base for wallet payloads such as WalletCoinStatus.
 */
namespace Applications.Chat.Data.Wallet.Abstract
{
    public abstract class WalletElement
    {
    }
}
