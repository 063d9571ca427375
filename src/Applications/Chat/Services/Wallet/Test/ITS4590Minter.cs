using System;
using System.Threading.Tasks;

using Applications.Chat.Data.Wallet;
using Applications.Chat.Services.Wallet.Test.Data;

namespace Applications.Chat.Services.Wallet.Test
{
	/// <summary>
	/// The TS4590 minter as a test account uses it: registration, minting, and consuming or
	/// inquiring a coin.
	/// </summary>
	internal interface ITS4590Minter
	{
		Task RegisterAccount(TestAccount account);

		Task<TS4590MintResult> Mint(TestAccount account, VoucherAmount amount);

		Task<TS4590CoinConsumeResult> ConsumeCoin(TestAccount account, String coin);

		Task<TS4590CoinInquiryResult> InquireCoin(TestAccount account, String coin);
	}
}
