/*
 * Holds one WalletElement reference, typed as the abstract base.
 */
using Applications.Chat.Data.Wallet.Abstract;

namespace Applications.Chat.Data.Wallet
{
    public class WalletCaptureResult
    {
        public WalletElement Capture;
    }
}
