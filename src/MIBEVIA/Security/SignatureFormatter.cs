/*
 * Builds and checks signatures over a block's to-be-signed content. The With methods set the block
 * or block key, selector, balance and voucher digests, scheme and timestamp. ComputeSignature and
 * VerifySignature both build the same DER sequence through GetTBSContent, hash its outer bytes
 * with SHA-256, and sign or check that hash with the credential. Because the digests are chosen by
 * signature kind, signer and verifier must set the same fields for a given kind.
 */
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Validation;
using Common;
using Serialization.BER;
using MIBEVIA.Diagnostics;
using MIBEVIA.Exceptions;
using MIBEVIA.Serialization;
using Serialization.S4450;
using MIBEVIA.Converters;

namespace MIBEVIA.Security
{
	public class SignatureFormatter
	{
		public byte[] AccountSelector { get; private set; }
		public Block Block { get; private set; }
		public byte[] BlockKey { get; private set; }
		public IEnumerable<Data.Amount> BalanceAmounts { get; private set; }
		public byte[] DigestOfBalances { get; private set; }
		public byte[] DigestOfVouchers { get; private set; }
		public int DigestByteLength => 32;

		public bool IncludeCertificate { get; private set; }

		public ISchemeManager Scheme { get; private set; }
		public DateTime Timestamp { get; private set; }

		public SignatureFormatter()
		{
		}

		/// <summary>quick and dirty switch</summary>
		public bool Verbose => ClassTrace.IsTraceEnabled(typeof(VxSignatureVerboseTraceFlag));

		/// <summary>
		/// Trace flags that add the to-be-signed content and its hash to the log when computing or
		/// verifying respectively.
		/// </summary>
		protected bool ShowCompute => ClassTrace.IsTraceEnabled(typeof(MIBEVIA.Diagnostics.VxSignatureComputeTraceFlag));
		protected bool ShowVerify => ClassTrace.IsTraceEnabled(typeof(MIBEVIA.Diagnostics.VxSignatureVerifyTraceFlag));

		public string
			GetSignerDebugName(ICredential credential, Signature signature)
		{
			// For Account signatures this shows the account identifier derived from the scheme
			// URI, the signer's key identifier and AccountSelector, so Scheme must be set and the
			// selector must be 1 to 32 bytes. Other kinds show the credential's own key
			// identifier.
			return signature.Kind == Data.SignatureKind.Account
				? $"({signature.Kind}, {AccountComputations.ComputeAccountIdentifier(Scheme.SchemeURI, SecurityConverter.GetKeyIdentifier(signature.SignerPublicKey), AccountSelector).To20String()}, {credential.DisplayName})"
				: $"({signature.Kind}, { credential.KeyIdentifier.To20String()}, {credential.DisplayName})"
				;
		}

		public SignatureFormatter WithScheme(ISchemeManager scheme) {
			Scheme = scheme;
			return this;
		}
		public SignatureFormatter WithBlock(Data.Block block) {
			Block = block;
			return this;
		}
		public SignatureFormatter WithBlockKey(byte[] blockkey)
		{
			BlockKey = blockkey;
			return this;
		}
		public SignatureFormatter WithAccountSelector(byte[] selector)
		{
			AccountSelector = selector;
			return this;
		}

		public SignatureFormatter WithBalanceAmounts(IEnumerable<Data.Amount> bamounts)
		{
			BalanceAmounts = bamounts;
			return this;
		}
		public SignatureFormatter WithDigestOfBalances(byte[] dob)
		{
			DigestOfBalances = dob;
			return this;
		}

		public SignatureFormatter WithDigestOfVouchers(byte[] digestofvouchers)
		{
			DigestOfVouchers = digestofvouchers;
			return this;
		}

		public SignatureFormatter WithSignerCertificate(bool includecertificate)
		{
			IncludeCertificate = includecertificate;
			return this;
		}

		public SignatureFormatter WithTimestamp(DateTime ts)
		{
			Timestamp = ts;
			return this;
		}

		/// <summary>
		///  Signature of VX block, 
		/// </summary>
		/// <param name="signer"> with the private key of appropriate certifcate</param>
		public Signature ComputeSignature(ICredential signer, SignatureKind kind)
		{
			// Timestamp must be set beforehand, since GetTBSContent rejects the default value.
			var tbs = GetTBSContent(signer, kind);
			var tbshash = tbs.GetOuterBytes().ToSHA256();
			var signature = new Signature{
				Kind = kind,
				Timestamp = Timestamp,
				SignerPublicKey = IncludeCertificate
					? signer.GetCredentialData()
					: signer.GetSubjectKeyIdentifier(),
				AccountSelector = AccountSelector,
				VerifyData = signer.ComputeSignatureHash(tbshash),
			};
			if (Verbose || ShowCompute)
			{
				Log.Create(LogSeverity.security)
				.WithHeader($"M5064-33: VX signature {GetSignerDebugName(signer,signature)} computed:")
				.WithData(tbs.ToPrettyString())
				.WithData(tbshash.ToBase32())
				.WithFormattedData(Block)
				.WithFormattedData(signature)
				.Submit();
			}
			return signature;
		}

		public bool VerifySignature(ICredential signer, Signature signature)
		{
			// The signature's own timestamp is copied into this formatter first, because the
			// timestamp is part of the signed content and verification must rebuild exactly what
			// was signed.
			Timestamp = signature.Timestamp;
			var tbs = GetTBSContent(signer, signature.Kind);
			var tbshash = tbs.GetOuterBytes().ToSHA256();
			var ok = SecurityConverter.ValidateSignatureHash(signer, tbshash, signature.VerifyData);
			// A signing time outside the credential's validity throws instead of returning false,
			// even when the hash check succeeded.
			if ( ! IsSigningTimeAcceptable(Timestamp, signer)) {
				throw new MIBEVIA.Exceptions.SignatureException (
					$"E5091-09: signing time exceeded credential {Common.StringExtensions.Quote(signer.DisplayName, QuoteFormat.SingleQuoteEscapeDuplicate)} validity interval.");
			}
			if(Verbose || ShowVerify) {
				Log.Create(
						ok ? LogSeverity.information : LogSeverity.error)
					.WithHeader($"M5064-73: VX signature {GetSignerDebugName(signer, signature)}{(ok ? "" : " NOT")} verified:")
					.WithData(tbs.ToPrettyString())
					.WithData(tbshash.ToBase32())
					.WithFormattedData(Block)
					.WithFormattedData(ok)
					.Submit();
			}
			return ok;
		}

		/// <summary>
		/// The sequence order is: kind as an integer, the 32-byte block digest, the selector as
		/// context tag 0 for Account signatures, and context tag 1 carrying the balance digest for
		/// Validator or the voucher digest for MinterTransition. The timestamp and the signer key
		/// identifier follow. Changing any element or its order invalidates all existing
		/// signatures.
		/// </summary>
		private BERNode GetTBSContent(ICredential credential, SignatureKind kind)
		{
			var seq = BERNode.CreateSequence();
			if (default == Timestamp) {
				throw new ArgumentException ("E5077-06: signature timestamp required.");
			}
			// The block's TBS hash is preferred; BlockKey is used only when no block is set, which
			// lets a signature cover a key alone.
			var blockhash = Block?.GetBlockTBSHash()
				?? BlockKey;
			// the kind is added as separator for allomorphic commitments of the block
			// e.g. minter/account, interim, user/validator scenarios.
			seq.Nodes.Add(BERNode.CreateSignedInteger((int)kind));
			seq.Nodes.Add(BERNode.CreateOctetString(
				GetDigest(blockhash))
				);
			if (SignatureKind.Account == kind) {
				seq.Nodes.Add(BERNode.CreateContextSpecificValue(
					0,
					AccountSelector));
			}
			if(kind == SignatureKind.Validator)
			{
				seq.Nodes.Add(BERNode.CreateContextSpecificValue(
					1,
					GetDigest(GetDigestOfBalance())
					));
			}
			else if(kind == SignatureKind.MinterTransition)
			{
				seq.Nodes.Add(BERNode.CreateContextSpecificValue(
					1,
					GetDigest(DigestOfVouchers)
					));
			}
			seq.Nodes.Add(BERNode.CreateGeneralizedTime(Timestamp));
			seq.Nodes.Add(BERNode.CreateOctetString(credential.KeyIdentifier));
			return seq;
		}

		private byte[] GetValidatorBalanceTBSHash(byte[] blockkey) {
			var vp = new ValidatorBalanceTBS() {
				BlockKey = blockkey,
				DigestOfBalance = GetDigestOfBalance(),
			};
			return new BlockSerializer().SerializeToArray(vp).ToSHA256();
		}
		
		private byte[] GetDigestOfBalance()
		{
			// An explicit digest wins over one computed from BalanceAmounts.
			return DigestOfBalances ?? BalanceAmounts.ComputeDigestOfAmounts();
		}

		/// <date>20240611</date>
		private byte[] GetDigest(byte[] argument)
		{
			// Only 32-byte values pass; a null or, say, 20-byte digest throws, so a missing block
			// hash, balance digest or voucher digest aborts both signing and verification.
			if(null == argument || argument.Length != DigestByteLength) {
				throw new ArgumentException (
					$"E5076-16: invalid digest format.");
			}
			return argument;
		}
		
		private bool IsSigningTimeAcceptable(DateTime ts, ICredential signer)
		{
			// Both bounds are inclusive; compared in UTC, since the certificate gives local times.
			return signer.NotBefore.ToUniversalTime() <= ts.ToUniversalTime() && ts.ToUniversalTime() <= signer.NotAfter.ToUniversalTime();
		}
	}
}
