using System;
using System.Threading.Tasks;

using DORLERIA.Interfaces;
using Applications.Chat.Data.Wallet;
using Common;

namespace Applications.Chat.Services.Wallet
{
	/// <summary>
	/// AccountEntry holds runtime information on an open wallet account.
	/// </summary>
	internal partial class AccountEntry : IAccountEntry
	{
		/// <summary>
		/// M4594-04: account entry database identifier object accessor.
		/// </summary>
		public IFileAccessor Accessor { get; }

		/// <summary>
		/// M4596-18: account accessor.
		/// </summary>
		public Task<Account> Account => _account.Value;

		/// <summary>
		/// M4594-03: account entry runtime database identifier object.
		/// </summary>
		public int ID { get; }

		/// <summary>
		/// M4594-06: account label
		/// </summary>
		public string AccountLabel { get; }

		/// <summary>
		/// M4594-07: account URI
		/// </summary>
		public string AccountURI { get; }

		/// <summary>
		/// M4601-12: voucher unit
		/// </summary>
		public string Unit { get; }

		/// <summary>
		/// M4601-13: scheme
		/// </summary>
		public Scheme Scheme { get; }

		/// <summary>
		/// M4601-14: initial parameters
		/// </summary>
		public AccountOpenParameters Parameters { get; }

		/// <summary>
		/// M4601-15: owner manager.
		/// </summary>
		public WalletManager Manager { get; }

		/// <summary>
		/// M4597-04: filename
		/// </summary>
		public string FileName => Accessor.FileName;

		/// <summary>
		/// M4594-05: construct account entry
		/// </summary>
		public AccountEntry(
			WalletManager manager,
			Scheme scheme,
			string uri,
			AccountOpenParameters p,
			IFileAccessor accessor)
		{
			// Each entry gets a fresh runtime number from ObjectNumberFactory, so ToString output
			// and trace headers tell entries apart even when they point at the same account file.
			this.ID = ObjectNumberFactory.GetNextID();
			this.Manager = manager?? throw new ArgumentNullException();
			this.Scheme = scheme?? throw new ArgumentNullException();
			this.AccountURI = uri?? throw new ArgumentNullException();
			this.Parameters = p?? throw new ArgumentNullException();
			this.Accessor = accessor?? throw new ArgumentNullException();
			this.AccountLabel = p.AccountLabel;
			// An explicit voucher unit in the open parameters wins; otherwise the scheme's default
			// unit is used, which builds the scheme's voucher kinds lazily on first read.
			this.Unit = p.VoucherUnit?? scheme.DefaultUnit;

			// M4596-20: initialize account state information:
			this._account = new Lazy<Task<Account>>(ValidateAccount);
			// Both lazies only capture their validator here, so constructing an entry never opens
			// the file or touches the scheme; the account is opened on the first read of Account.
			this._filename = new Lazy<string>(ValidateFileName);
		}

		/// <summary>
		/// M4594-01: trace with wallet validation trace flag.
		/// </summary>
		protected bool ShowValidation => ClassTrace.IsTraceEnabled(typeof(Diagnostics.WalletValidationTraceFlag));

		/// <summary>
		/// M4596-05: trace with wallet synchronization trace flag.
		/// </summary>
		protected bool ShowSynchronization => ClassTrace.IsTraceEnabled(typeof(Diagnostics.WalletAccountSynchronizationTraceFlag));

		/// <summary>
		/// M4589-04: default object formatter (override!)
		/// </summary>
		public override string ToString() => GetType().Name + "(" + ID.ToString() + ")";

		/// <summary>
		/// M4589-06: debugging support.
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		private void Trace(bool condition, string message, params object[] data) { }

		/// <summary>
		/// M4540-05: debugging support.
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		private void Trace(bool condition, LogSeverity severity, string message, params object[] data)
		{
			// The condition is tested inside the method, so a caller can pass a trace flag such as
			// ShowValidation without checking it first; in non-DEBUG builds the call is dropped
			// entirely.
			if (condition)
			{
				Common.Log.Create(severity)
					.WithHeader("[{0,-30}] {1}", this, message)
					.WithData(data)
					.Submit();
			}
		}

		/// <summary>
		/// M4589-05: throw exception unless @condition is met.
		/// </summary>
		protected void Check(bool condition, string message = null)
		{
			if (!condition) throw new ApplicationException(message ?? "E4597-08: CHAT account-entry check.");
		}

		/// <summary>
		/// M4596-11: close account entry
		/// </summary>
		internal void Close() { }

		/// <summary>
		/// M4596-19: validate and instantiate account.
		/// </summary>
		async Task<Account> ValidateAccount()
		{
			// OpenAccount checks that this entry's Scheme is the scheme being called, so an entry
			// only opens through its own scheme.
			var account = await this.Scheme.OpenAccount(this, this.Parameters);

			// initialize account object:
			await account.Open();

			// The Lazy caches this task, so a failed open stays failed for the lifetime of the
			// entry; every later read of Account sees the same fault.
			return account;
		}

		#region -- Interface: IAccountEntry ---------------------------------
		/// <summary>
		/// M4596-09: access account document document.
		/// </summary>
		AccountXmlDocument IAccountEntry.Document
			=> this._document?? throw new InvalidOperationException("E4597-18: document unavailable.");

		/// <summary>
		/// M4596-06: lock (unconditional, blocking)
		/// </summary>
		async Task IAccountEntry.Lock(bool exclusive)
		{
			// get a lock on the account file:
			await Accessor.Open(exclusive);

			// instantiate account XML document:
			this._document = new AccountXmlDocument(Accessor.Content);
		}

		/// <summary>
		/// M4596-12: unlock account.
		/// </summary>
		async Task IAccountEntry.UnLock()
		{
			// unlock associated account object
			await Accessor.Close();

			// suspend use of account document:
			this._document = null;
		}
		#endregion
		#region -- Runtime State --------------------------------------------
		/// <summary>
		/// M4596-09: synchronizes access to account.
		/// </summary>
		readonly object _syncroot = new object();

		/// <summary>
		/// M4596-21: account access state object.
		/// </summary>
		readonly Lazy<Task<Account>> _account;

		/// <summary>
		/// M4596-22: (transient) account document object.
		/// </summary>
		AccountXmlDocument _document;

		/// <summary>
		/// M4597-03: filename subject to verification.
		/// </summary>
		readonly Lazy<string> _filename;
		#endregion
	}

} // Namespace.
