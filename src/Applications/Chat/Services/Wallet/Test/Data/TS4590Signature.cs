/*
 * One signature entry: signer, kind of signer and signature text.
 */
using Serialization.BER;
using System;

namespace Applications.Chat.Services.Wallet.Test.Data
{
	internal class TS4590Signature
	{
		public String Signer;
		public String Kind;
		public String Signature;
	}
}
