/*
 * Checks a block's signatures against rules chosen by the block's record types. Callers set state
 * with the With methods and then call VerifySignatures. That method verifies every signature
 * concurrently, tallies the valid ones into a BlockSignatureStatus, applies the block-level rules
 * of ValidateBlockSignatureStatus, and combines all errors into one. Credentials registered with
 * WithCredential are found before the Lookup delegate is used.
 */
using MIBEVIA.Data;
using Common;
using Serialization.BER;
using MIBEVIA.Exceptions;
using MIBEVIA.Converters;

namespace MIBEVIA.Security
{
	public partial class BlockSignatureValidator
	{
		/// <summary>
		/// Keyed by credential key identifier with a content comparer, so two different arrays
		/// holding the same bytes find the same entry.
		/// </summary>
		private readonly Dictionary<byte[], ICredential> _credentials;
		private IEnumerable<MIBEVIA.Data.Signature> _givensignatures;

		public IEnumerable<MIBEVIA.Data.Amount> BalanceAmounts { get; private set; }
		public MIBEVIA.Data.Block Block { get; private set; }
		public byte[] BlockKey { get; private set; }
		public byte[] DigestOfBalance { get; private set; }
		public byte[]DigestOfVouchers { get; private set; }
		public bool IsValidating => Mode.HasFlag(BlockValidationMode.Validator);
		public bool IsMintCoin => Mode.HasFlag(BlockValidationMode.MinterCoin);
		public string Label { get; private set; }

		/// <summary> fetches the credential for signing instance </summary>
		public Func<MIBEVIA.Data.Abstract.CredentialData, Task<ICredential>> Lookup { get; }
		public BlockValidationMode Mode { get; }
		public int NumberOfValidatorSignaturesRequired => 1;
		
		/// <summary>
		/// A set block's signatures take precedence over those given through WithSignatures; with
		/// neither, validation sees an empty list.
		/// </summary>
		public IEnumerable<MIBEVIA.Data.Signature> Signatures
			=>Block?.Signatures ?? _givensignatures ?? new List<MIBEVIA.Data.Signature>();
		public ISchemeManager Scheme { get; private set; }

		public BlockSignatureValidator(
			Func<MIBEVIA.Data.Abstract.CredentialData, Task<ICredential>> lookup,
			BlockValidationMode mode = BlockValidationMode.AccountBook
			)
		{
			Lookup = lookup ?? throw new ArgumentNullException("lookup");
			Mode = mode;
			_credentials = new Dictionary<byte[], ICredential>(new ByteArrayComparer());
		}

		bool Verbose => false;

		public BlockSignatureValidator WithCredential(ICredential credential) {
			_credentials[credential.KeyIdentifier] = credential;
			return this;
		}
		public BlockSignatureValidator WithBalanceAmounts(IEnumerable<MIBEVIA.Data.Amount> bamounts) {
			BalanceAmounts = bamounts;
			return this;
		}

		public BlockSignatureValidator WithDigestOfBalance(byte[] dob)
		{
			DigestOfBalance = dob;
			return this;
		}
		
		public BlockSignatureValidator WithBlock(MIBEVIA.Data.Block block)
		{
			Block = block;
			return this;
		}

		public BlockSignatureValidator WithBlockKey(byte[] blockkey)
		{
			BlockKey = blockkey;
			return this;
		}

		public BlockSignatureValidator WithScheme(ISchemeManager scheme) {
			Scheme = scheme;
			return this;
		}
	
		public BlockSignatureValidator WithSignatures(IEnumerable<MIBEVIA.Data.Signature> signatures) {
			_givensignatures = signatures;
			return this;
		}

		public BlockSignatureValidator WithLabel(string label) {
			Label = label;
			return this;
		}

		public async Task<BlockSignatureStatus> VerifySignatures() {
			var result = new BlockSignatureStatus();
			var errors = new List<Exception>();
			// Materialised once so that signatures[index] and statuses[index] refer to the same
			// signature; Task.WhenAll returns results in input order.
			var signatures = Signatures.ToList();
			var statuses =  await Task.WhenAll(
				signatures.Select(
					s => VerifySignature(s)
					));
			for(int index=0; index < signatures.Count; index++) {
				var signature = signatures[index];
				var sstatus = statuses[index];
				if (statuses[index].IsValid) {
					result.AddSigner(signature.Kind, sstatus.Signer);
					switch (signature.Kind) {
						case Data.SignatureKind.Account:
							result.IsAccountSignaturePresent = true;
							break;
						case Data.SignatureKind.Validator:
							result.NumberOfValidatorSignatures++;
							break;
					}
				} else {
					// An invalid signature that has no captured exception still adds an error
					// naming its kind.
					errors.Add(sstatus.Error ?? new ApplicationException(
						$"E5064-20: signature kind {signature.Kind} is NOT valid."
						));
				}
			}
			(result.IsValid, var bserror) = ValidateBlockSignatureStatus(result);
			if (null != bserror) {
				errors.Add(bserror);
			}
			result.Error = errors.CombineToOne();

			// Failures are always logged; successes are logged only when Verbose, which is fixed
			// to false here.
			if ( ! result.IsValid || Verbose) {
				var logm = Common.Log.Create(
					result.IsValid ? Common.LogSeverity.information : LogSeverity.error
					)
					.WithHeader($"M5064-22: block {(Block?.GetBlockTBSHash() ?? BlockKey)?.To20String()}"
						+ (null != Block ? " #" + Block.Sequence : "")
						+ " signature validation "
						+ (result.IsValid ? "OK" : "FAILED") + " at "
						+ (Label ?? Mode.ToString()) + ":"
						)
					.WithFormattedData(result)
					.WithStackTrace()
					;
				logm.Submit();
			}
			return result;
		}

		/// <summary>
		/// The first matching record type picks the rule. A manifest needs exactly one
		/// MinterAccountRegistration signer. A transfer is accepted in Validator mode and otherwise
		/// needs at least one validator and exactly one MinterCoin signer. A receive needs exactly
		/// one MinterTransition signer, and any other record mix throws. Without a block, only
		/// MintCoin mode can pass, by validator count. For example, a transfer with two validators,
		/// one MinterCoin and one account signature is valid, but two MinterCoin signers fail.
		/// </summary>
		private (bool,Exception) ValidateBlockSignatureStatus(BlockSignatureStatus bss) {
			bool isvalid = false;
			var errors = new List<Exception>();
			if (null != Block) { 
				if (Block.Records
						.OfType<MIBEVIA.Data.ManifestRecord>()
						.Any()
						) {
					if (1 == bss.GetSignerCount(MIBEVIA.Data.SignatureKind.MinterAccountRegistration)) {
						isvalid = true;
					} else {
						errors.Add(new ApplicationException(
							"E5064-29: minter registration signature missing."
							));
					}
				} else if (Block.Records
						.OfType<MIBEVIA.Data.TransferRecord>()
						.Any()
						) {
					var hasvalidatorsignatures
						= NumberOfValidatorSignaturesRequired <= bss.GetSignerCount(
							MIBEVIA.Data.SignatureKind.Validator
							);
					var isminter = 1 == bss.GetSignerCount(MIBEVIA.Data.SignatureKind.MinterCoin);
					if (IsValidating) {
						isvalid = true;
					} else {
						if ( ! hasvalidatorsignatures) {
							errors.Add(new Exception("E5064-31: validator signature(s) were missing."));
						}
						if( ! isminter) {
							errors.Add(new Exception("E5064-30: minter COIN signature was missing."));
						}
						isvalid = hasvalidatorsignatures && isminter;
					}
				} else if (Block.Records
						.OfType<MIBEVIA.Data.ReceiveRecord>()
						.Any()
						) {
					var isminter = 1 == bss.GetSignerCount(MIBEVIA.Data.SignatureKind.MinterTransition);
					if( ! isminter) {
						errors.Add(new Exception("E5064-23: minter transition signature missing."));
					}
					isvalid = isminter;
				} else {
					throw new NotImplementedException();
				}
			} else if (IsMintCoin) {
				isvalid = NumberOfValidatorSignaturesRequired <= bss.GetSignerCount(Data.SignatureKind.Validator);
			} else {
				// In other modes without a block, isvalid stays false, so the status is invalid.
				Common.Log.Restraint(
					$"##### TODO: BLOCK unavailable in mode [{Mode}], what is allowed?"
					);
			}
			// Applied after every branch, so a missing account signature overrides any earlier
			// success.
			if( ! bss.IsAccountSignaturePresent) {
				errors.Add(new Exception("E5064-32: account signature missing."));
				isvalid = false;
			}
			return (isvalid, errors.CombineToOne());
		}
	}
}
