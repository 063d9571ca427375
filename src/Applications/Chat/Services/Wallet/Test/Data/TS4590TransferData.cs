using System;

namespace Applications.Chat.Services.Wallet.Test.Data
{
	using Applications.Chat.Data.Wallet;

    /// <summary>
    /// Fields of one coin transfer; ReferenceText is optional and is omitted from the encoding when
    /// it is null.
    /// </summary>
    internal class TS4590TransferData
	{
		// Encoded as PEM envelope, beginning "-- BEGIN COIN" (without quotes) and ending "-- END COIN"; printed characters are DER encoded using base64

		public String					AmountText;
		public String					Unit;
		public String					ReferenceText;
		public String					Scheme;
		public String					Coin;
	}
}
