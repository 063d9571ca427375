/*
 * Derives account identifiers and consensus keys as SHA-256 digests. The byte-level overload
 * DER-encodes the scheme URI, key identifier and selector as a sequence and hashes its outer
 * bytes. The credential overload hashes the label into the selector and delegates to the
 * byte-level overload.
 */
using Common;
using Serialization.BER;

namespace MIBEVIA.Security
{
	public static class AccountComputations
	{

		private static void
			CheckArgument(bool condition, string message= null)
		{ 
			if( ! condition) {
				throw new ArgumentException(message ?? $"E5084-14: account computations CHECK.");
			}
		}

		/// <param name="schemeuri"> acceptable identifier value</param>
		public static byte[] ComputeAccountIdentifier(string schemeuri, byte[] keyid, byte[] selector) 
		{
			CheckArgument(schemeuri != null);
			CheckArgument(keyid != null && 20 == keyid.Length);
			// The selector must be 1 to 32 bytes, so a 32-byte SHA-256 digest of a label fits
			// exactly.
			CheckArgument(selector != null && 0 != selector.Length
				&& selector.Length <= 32
				);
			return BERNode.CreateSequence(
				BERNode.CreateUTF8String(schemeuri),
				BERNode.CreateOctetString(keyid),
				BERNode.CreateOctetString(selector)
				)
				.GetOuterBytes()
				.ToSHA256();
		}

		/// <param name="schemeuri"> acceptable identifier value</param>
		/// <param name="credential"> account credential</param>
		/// <param name="label"> account reference label</param>
		public static byte[] ComputeAccountIdentifier(string schemeuri, ICredential credential, string label) 
		{
			credential = credential ?? throw new ArgumentNullException(nameof(credential));
			return ComputeAccountIdentifier(schemeuri, credential.KeyIdentifier, label.ToSHA256());
		}
		
		public static byte[] GetAccountConsensusKey(this byte[] accountid, ConsensusKeyUsage usage)
		{
			return new byte[] { (byte)usage }.Concat(accountid).ToSHA256();
		}
	}
}
