/*
 * Carries a single Coin string and nothing else.
 */
namespace Applications.Chat.Data.Wallet
{
    public class TransferInquiryRequest
    {
        public string Coin;
    }
}
