/*
 * WalletElement carrying account scheme, owner, label and unit strings plus a certificate as a
 * byte array.
 */
using Applications.Chat.Data.Wallet.Abstract;

namespace Applications.Chat.Data.Wallet
{
    public class WalletAccountParameters : WalletElement
    {
        public string Scheme;
        public string Owner;
        public string Label;
        public string Unit;
        public byte[] Certificate;
    }
}
