/*
 * Pairs a file path with a WalletAccountParameters value.
 */
namespace Applications.Chat.Data.Wallet
{
    public class AccountFileInfo
    {
        public string FilePath;
        public WalletAccountParameters Parameters;
    }
}
