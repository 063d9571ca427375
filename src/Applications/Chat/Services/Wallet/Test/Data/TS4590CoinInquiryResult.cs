/*
 * A coin's disposition from an inquiry: minted, melted or not found.
 */
using Applications.Chat.Data.Wallet;

namespace Applications.Chat.Services.Wallet.Test.Data
{
	internal class TS4590CoinInquiryResult
	{
		public TransferDisposition Disposition;
	}
}
