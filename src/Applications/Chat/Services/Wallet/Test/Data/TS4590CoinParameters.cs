/*
 * Request parameters for consuming or inquiring a coin, pairing the calling account's URI with the
 * six-digit coin number.
 */
using Applications.Chat.Data.Wallet;
using System;

namespace Applications.Chat.Services.Wallet.Test.Data
{
	internal class TS4590CoinParameters
    {
		public TS4590CoinParameters(String uri, String coin)
        {
			AccountURI = uri;
			Coin = coin;
        }

		public String	AccountURI;
		public String	Coin; // melt or disposition inquiry parameter
	}
}
