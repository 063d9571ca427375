/*
 * Paging and sorting inputs; the ints default to 0 and Descending to false.
 */
namespace Applications.Chat.Data.Wallet
{
    public class WalletHistoryParameters
    {
        public int Offset;
        public int Fetch;
        public string SortingKey;
        public bool Descending;
    }
}
