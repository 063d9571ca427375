using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using DORLERIA;
using DORLERIA.Interfaces;
using Common;
using Security.Context;
using Applications.Chat.Data.Wallet;

namespace Applications.Chat.Services.Wallet
{
	/// <summary>
	/// Scheme is an abstract base class for voucher-wallet schemes.
	/// </summary>
	public abstract class Scheme
	{
		/// <summary>
		/// M4590-01: abstract serving scheme URI property.
		/// </summary>
		public abstract string SchemeURI { get; }

		/// <summary>
		/// M5123-03: abstract header RID.
		/// </summary>
		public abstract string HeaderRID { get; }

		/// <summary>
		/// M4593-04: default unit (initial value).
		/// </summary>
		public string DefaultUnit => this._defaultunit.Value;
		/// <summary>
		/// DefaultUnit is the first unit in VoucherKinds, so the order of the kinds decides the
		/// default; with the base list that is "CHF".
		/// </summary>
		readonly Lazy<string> _defaultunit;
		/// <summary>
		/// First throws InvalidOperationException if the collection has no kinds.
		/// </summary>
		string ValidateDefaultUnit() => VoucherKinds.Kinds.Select(k => k.Unit).First();

		/// <summary>
		/// M4592-01: supported voucher units.
		/// </summary>
		public VoucherUnitCollection VoucherKinds => this._voucherkinds.Value;

		readonly Lazy<VoucherUnitCollection> _voucherkinds;

		/// <summary>
		/// M4593-02: reference to server instance.
		/// </summary>
		public WalletManager Wallet { get; set; }

		/// <summary>
		/// M4591-04: logical constructor.
		/// </summary>
		public Scheme()
		{
			// invalidate defaults:
			this._defaultunit = new Lazy<string>(ValidateDefaultUnit);
			// VoucherKinds comes from the overridable ValidateVoucherKinds below, so IsUnitSupported
			// and DefaultUnit use the scheme's own units.
			this._voucherkinds = new Lazy<VoucherUnitCollection>(ValidateVoucherKinds);
		}

		/// <summary>
		/// M4592-20: default printing support override.
		/// </summary>
		public override string ToString() => GetType().Name;

		/// <summary>
		/// M4590-21: control extended trace output.
		/// </summary>
		protected virtual bool ShowVerbose => Common.ClassTrace.IsTraceEnabled(typeof(Diagnostics.SchemeVerboseTraceFlag));

		/// <summary>
		/// M4592-22: trace-condition.
		/// </summary>
		protected void Trace(bool condition, string message, params object[] data)
		{
			if (condition)
			{
				Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
			}
		}

		/// <summary>
		/// M5017-01: @Trace/@condition lean warning facility.
		/// </summary>
		protected void Warning(bool condition, string message, params object[] data)
		{
			if (condition)
			{
				Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
			}
		}

		/// <summary>
		/// M4590-09: abort on failure if @condition not met.
		/// </summary>
		protected void Check(bool condition, string message = null)
		{
			if (!condition) throw new ApplicationException(message?? "E4597-17: CHAT scheme check.");
		}

		/// <summary>
		/// M4589-02: default voucher kinds accessor-factory.
		/// </summary>
		protected virtual VoucherUnitCollection ValidateVoucherKinds()
		{
			var kinds = new VoucherUnitCollection()
			{
				Kinds = new System.Collections.Generic.List<VoucherUnitDescriptor>()
			};
			kinds.Kinds.Add(new VoucherUnitDescriptor()
				{
					Unit = "CHF", HeaderRID = "{CHAT.R.VoucherKind.CHF}"
				});
			kinds.Kinds.Add(new VoucherUnitDescriptor()
				{
					Unit = "EUR",  HeaderRID = "{CHAT.R.VoucherKind.EUR}"
				});
			return kinds;
		}

		/// <summary>
		/// M5123-06: accept derived implementation URI.
		/// </summary>
		protected abstract string DeriveAccountURI(ISecurityContext owner, string label);

		#region -- Interface ------------------------------------------------
		/// <summary>
		/// M4589-10: derive account identifier from parameters.
		/// </summary>
		public string GetAccountIdentifier(AccountOpenParameters p)
		{
			// Both the security context and a non-empty label are required, because the account
			// URI is derived from the two together.
			var owner = p.Security;
			if (owner == null)
				throw new ArgumentException("E4590-07: account scheme security required.");

			var label = p.AccountLabel;
			if (String.IsNullOrEmpty(label))
				throw new ArgumentException("E5124-13: account label required.");

			// fetch account-URI from owner and label:
			var accounturi = DeriveAccountURI(owner, label);
			
			// @M4590-10: report account URI: origin: @p-argument
			Trace(ShowVerbose, "M5100-03: account-uri " + accounturi.Quote() + " derived from:", p.ToDebugString());
			return accounturi;
		}

		/// <summary>
		/// M4589-12: open (entry) accepts voucher-wallet scheme
		/// implementations, and deals with upper-layer (core implementation)
		/// semantics, i.e. @ReadAccount and @CreateAccount.
		/// </summary>
		public async Task<Account> OpenAccount(
			IAccountEntry entry,
			AccountOpenParameters p)
		{
			// The entry must belong to this scheme, or the account would be opened under a
			// different scheme's rules.
			Check((this == entry.Scheme));
			p = p?? throw new ArgumentNullException(nameof(p));

			// @M4590-11: fetch account-URI:
			var accounturi = GetAccountIdentifier(p);
			// The derived URI is written back into the caller's parameter object, so later code
			// sees the URI that was actually resolved.
			p.AccountURI = accounturi; // M4590-12: assign account URI.

			// M4590-13: @TryOpenAccount create envelope object
			// that encapsulates storage management aspects
			var account = await TryOpenAccount(entry, p);
			// A null result from TryOpenAccount means the account does not exist; when CreateIf is
			// false that raises FileNotFoundException.
			if (account == null)
			{
				if (!p.CreateIf)
					throw new FileNotFoundException("E4590-09: account " + accounturi.Quote() + " does not exist.");
				throw new NotImplementedException("E4590-10: TODO: establish account!");
			}
			return account;
		}

		/// <summary>
		/// M5124-12: effect common voucher unit availibility check.
		/// </summary>
		public bool IsUnitSupported(string unit) => VoucherKinds.Kinds.Any(e => e.Unit == unit);
		#endregion
		#region -- Semi-Abstract --------------------------------------------
		/// <summary>
		/// M4593-10: default implementation unsupported.
		/// </summary>
		protected virtual Task<Account> TryOpenAccount(
			IAccountEntry entry,
			AccountOpenParameters p)
			=> throw new NotImplementedException("E4590-10: scheme [" + this + "] does not implement @TryOpenAccount.");
		#endregion
		#region -- Notification Support --------------------------------------
		/// <summary>
		/// M5046-16: intermediate abstraction between
		/// MibeViaData.ReceiveInfomatic[D], @TryDecodeReceive from
		/// the actual service implementation, @Voucher.Payment.
		/// </summary>
		public abstract Task<ReceiveDecodeResult> TryDecodeReceive(object transfer);

		/// <summary>
		/// M4590-06: default decode-receive.
		/// </summary>
		protected virtual Task TryDecodeReceive(ReceiveDecodeResult result, byte[] transfer)
			=> throw new NotImplementedException("E4595-02: scheme [" + this + "] does not implement @TryDecodeReceive.");
		#endregion
	}
}
