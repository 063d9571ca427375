/*
 * Unit and amount text of a consumed coin, copied from its mint record.
 */
using Applications.Chat.Data.Wallet;
using System;

namespace Applications.Chat.Services.Wallet.Test.Data
{
	internal class TS4590CoinConsumeResult
	{
		public String			Unit;
		public String			AmountText;
	}
}
