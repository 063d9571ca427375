/*
 * Verifies a single signature for BlockSignatureValidator. The signer is resolved through the
 * credential cache or the Lookup delegate, then a SignatureFormatter built from the validator's
 * state checks the signature. Any exception from lookup or verification is stored in the status
 * instead of being thrown, so VerifySignatures can await all signatures together.
 */
using MIBEVIA.Data;
using MIBEVIA.Converters;

namespace MIBEVIA.Security
{
	public partial class BlockSignatureValidator
	{
		class SignatureStatus {
			public bool IsValid = false;
			public ICredential Signer;
			internal Exception Error;
		}
		private async Task<SignatureStatus> VerifySignature(MIBEVIA.Data.Signature s) {
			var result = new SignatureStatus();
			try {
				result.Signer = await LookupSigner(s.SignerPublicKey);
				result.IsValid = new SignatureFormatter()
					.WithBalanceAmounts(BalanceAmounts) // none, 1, or many (N> 1) 
					.WithDigestOfBalances(DigestOfBalance)
					.WithDigestOfVouchers(GetDigestOfVouchers())
					.WithAccountSelector(s.AccountSelector)
					.WithScheme(Scheme)
					.WithBlockKey(BlockKey)
					.WithBlock(Block)
					.VerifySignature(result.Signer, s);
			}
			catch(Exception ex) {
				result.Error = ex;
			}
			return result;
		}
		
		private byte[] GetDigestOfVouchers() {
			// An explicit DigestOfVouchers wins; otherwise the first financial record's vouchers
			// are digested, and the result is null when there is no block, no records or no such
			// record.
			return DigestOfVouchers
				?? ((null != Block && null != Block.Records)
					? Block.Records.OfType<MIBEVIA.Data.Abstract.FinancialRecord>().FirstOrDefault()?.Vouchers.ComputeDigestOfAmounts()
					: null)
				;
		}
		/// <summary> utilizes cache of credentials </summary>
		/// <param name="cdata"> either SubjectKeyIdentifier or actual full certificate</param>
		private async Task<ICredential> LookupSigner(MIBEVIA.Data.Abstract.CredentialData cdata)
		{
			var keyid =  SecurityConverter.GetKeyIdentifier(cdata);
			return ! _credentials.TryGetValue(keyid, out var credential)
				? credential = await Lookup(cdata)
				: credential
				;
		}
			
	}
}
