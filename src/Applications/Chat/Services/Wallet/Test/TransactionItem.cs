/*
 * History entry for a coin movement, adding amount, coin number and reference text to HistoryItem.
 */
using Applications.Chat.Data.Wallet;
using System;

namespace Applications.Chat.Services.Wallet.Test
{
	internal abstract class TransactionItem: HistoryItem
	{
		public VoucherAmount	Amount;
		public String			Coin;
		public String			ReferenceText;
	}
}
