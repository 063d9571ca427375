/*
 * Mint outcome: the new coin number and the minter's signature.
 */
using Serialization.BER;
using System;

namespace Applications.Chat.Services.Wallet.Test.Data

{
    internal class TS4590MintResult
	{
		public String				Coin;
        public TS4590Signature		Signature;
    }
}
