using Serialization.BER;

namespace MIBEVIA.Security
{
	using Data.Coins;
	using Serialization;
	using Common;
	
	public static class CoinComputations
	{
		///<summary> 'Sender token' of particular sender in the transfer </summary>
		public static byte[] GetSenderCoinToken(byte[] coinsecret, byte[] senderblockkey, byte[] digestofvouchers)
		{
			// The fixed prefix keeps this hash apart from other hashes of the same inputs.
			return "coin:stoken:".ToUTF8().Concat(coinsecret, senderblockkey, digestofvouchers).ToSHA256();
		}

		/// <summary>compute token of consensus key record</summary>
		public static byte[] GetCoinConsensusKey(string schemeuri, byte[] mintertoken)
		{
			mintertoken = mintertoken ?? throw new ArgumentNullException(nameof(mintertoken));
			return (schemeuri + ":coin").ToUTF8().Concat(mintertoken).ToSHA256();
		}

		public static byte[] GetCoinValidationValue(string schemeuri, byte[] sendertoken, byte[] mintertoken, byte[] senderblockkey, byte[] digestofvouchers)
		{
			// Only the scheme, minter token and sender token enter the hash. The block key and
			// voucher digest parameters are not used.
			return ((schemeuri + ":validator").ToUTF8()).Concat(mintertoken, sendertoken).ToSHA256();
		}

		/// <summary>concealed information contained in transfer record</summary>
		public static byte[] EncryptCoinPayload(byte[] coinsecret, byte[] senderblockkey, Data.TransferRecord transferrecord)
		{
			var payload = VxDerSerializer.EncodeCoinPayload(
				new CoinPayload {
					Vouchers = transferrecord.Vouchers,
					References = transferrecord.References,
				});
			// The DER-encoded vouchers and references are encrypted with a key bound to both the
			// coin secret and the sender's block key, so either value alone cannot decrypt.
			return new CoinProtection(coinsecret, senderblockkey).ProtectCoin(payload.GetOuterBytes());
		}

		/// <summary>is to be propos'd to coin receiver and verifiers</summary>
		/// <param name="coinsecret">from sender account profile</param>
		/// <param name="senderblockkey">from block (of sender)</param>
		public static  CoinPayload DecryptCoinPayload(byte[] coinsecret, byte[] senderblockkey, byte[] payload)
		{
			// A wrong secret or block key normally fails the PKCS7 padding check and throws,
			// rather than returning garbage.
			return VxDerSerializer.DecodeCoinPayload(
				BERNode.Parse(
					new CoinProtection(coinsecret, senderblockkey).UnProtectCoin(payload)
				));
		}
		
		/// <summary>is to be given to receiver/ transmitted via other mean and then decoded</summary>
		/// <param name="sendersecret">from sender account profile</param>
		/// <param name="mintertoken">from block (of sender)</param>
		public static byte[] EncodeTransferCoin(byte[] sendersecret, byte[] mintertoken)
		{
			return VxDerSerializer.EncodeCoinToken(
				new CoinTransferToken {
					SenderSecret = sendersecret,
					MinterToken = mintertoken,
				}).GetOuterBytes();
		}

		public static CoinTransferToken DecodeTransferCoin(byte[] coin)
		{
			// Only null is rejected here. Malformed bytes fail during parsing.
			coin = coin ?? throw new ArgumentNullException(nameof(coin));
			return VxDerSerializer.DecodeCoinToken(BERNode.Parse(coin));
		}
	}
}
