/*
 * Mint request: the account URI, the account's last block key and the amount.
 */
using System;

namespace Applications.Chat.Services.Wallet.Test.Data
{
	using Applications.Chat.Data.Wallet;

    internal class TS4590MintParameters
	{
		public String				AccountURI;
		public String				PreviousBlockKey;
		public VoucherAmount		Amount;
    }
}
