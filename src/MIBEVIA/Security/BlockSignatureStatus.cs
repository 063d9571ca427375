/*
 * Holds the outcome of checking a block's signatures: overall validity, the combined error,
 * whether an account signature verified, and the validator count. It also keeps a tally of valid
 * signers per kind, which the validator reads when it applies its block rules.
 */
namespace MIBEVIA.Security
{
	public class BlockSignatureStatus
	{
		public bool IsValid = false;
		/// <summary> null possible if IsValid true.</summary>
		public Exception Error;
		public bool IsAccountSignaturePresent;
		public int NumberOfValidatorSignatures;
		public IEnumerable<MIBEVIA.Data.SignatureKind> Kinds => 
			_kindsigners.Keys.Distinct();
		private readonly Dictionary<MIBEVIA.Data.SignatureKind, int> _kindsigners;

		public BlockSignatureStatus()
		{
			_kindsigners = new Dictionary<MIBEVIA.Data.SignatureKind, int>();
		}
		public void AddSigner(MIBEVIA.Data.SignatureKind kind, ICredential signer) {
			_kindsigners[kind] = (_kindsigners.ContainsKey(kind) ? _kindsigners[kind] : 0) + 1;
		}

		public int GetSignerCount(MIBEVIA.Data.SignatureKind kind) {
			return ! _kindsigners.ContainsKey(kind) ? 0 : _kindsigners[kind];
		}

	}
}
