/*
 * Runs one wallet action of a chat command: Execute maps the action text to a private handler, and
 * the handler adds its results to the operation context. Most handlers call the WalletManager,
 * which is created from the server workspace only on first use, so handlers that never read
 * Manager never create it. Transfer handlers share ValidateTransfer and PopulateTransferStatus to
 * build a TransferStatus, and DecorateTransferStatus or the PopulateMenuActions overloads attach
 * menu actions from flag sets. Execute keeps any exception, rethrows it, and in its finally block
 * logs a status or error entry when ShouldTrace allows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Common;
using DORLERIA;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Collections;
using CFS.Commands.Database.Parameters;
using CFS.Commands.Database.Results;

using Applications.Chat;
using Applications.Chat.Data;
using Applications.Chat.Data.Wallet;
using Applications.Chat.Operations.Abstract;
using Applications.Chat.Converters;
using Applications.Chat.Services;
using Applications.Chat.Services.Wallet;
using DORLERIA.Manifest;

namespace Applications.Chat.Operations.Implementation
{
	internal class WalletOperation : Operation
	{
		/// <summary>
		/// Wraps the manager in Lazy so that WalletFactory is called once, on the first read of
		/// Manager, not in the constructor.
		/// </summary>
		private readonly Lazy<WalletManager> _walletmanager;

		/// <summary>
		/// Used in the log header; it keeps the action's original casing and shows "default" when
		/// the command or its action is null.
		/// </summary>
		public override string ActionCode => this.Command?.Action ?? "default";

		public ChatWalletCommand Command { get; }

		public WalletManager Manager => this._walletmanager.Value;

		public WalletOperation(OperationContext context)
			:base(context)
		{
			// The explicit cast throws InvalidCastException if the context carries a command of
			// another type.
			this.Command = (ChatWalletCommand) context.Command;
			this._walletmanager = new Lazy<WalletManager>(this.ValidateWalletManager);
		}

		private WalletManager ValidateWalletManager()
		{
			return WalletFactory.GetWalletManager(this.Server.Workspace);
		}

		public override async Task Execute()
		{
			Exception? error = null;
			try
			{
				// Matching ignores case through ToLower, and a null action falls to "default",
				// which lists accounts.
				switch ((this.Command.Action ?? "default").ToLower())
				{
					case "default":
					case "account-listing":
						 await this.AccountListing(); break;

					case "scheme-listing":
						 await this.SchemeListing(); break;

					case "wallet-status":
						 await this.WalletStatusInquiry(); break;

					case "wallet-install":
						 await this.WalletInstall(); break;

					case "account-open":
						 await this.AccountOpen(); break;

					case "account-status":
						 await this.AccountStatus(); break;

					case "account-create":
						 // Shares AccountOpen with "account-open" and differs only by setting
						 // CreateIf to true.
						 await this.AccountOpen(true); break;

					case "account-export":
						 await this.AccountExport(); break;

					case "voucher-kind-listing":
						 await this.VoucherKindListing(); break;

					case "voucher-transfer-validate":
						 await this.VoucherTransferValidate(); break;

					case "voucher-transfer-status":
						 await this.VoucherTransferStatus(); break;

					case "voucher-transfer-inquire":
						 await this.VoucherTransferStatus(true); break;

					case "voucher-transfer-effectuate":
						 await this.VoucherTransferEffectuate(); break;

					case "voucher-transfer-revert":
						 await this.VoucherTransferRevert(); break;

					case "voucher-transfer-send-report":
						 await this.VoucherTransferSendReport(); break;

					case "voucher-honoration-bind":
						 await this.VoucherHonorationBind(); break;
						
					case "account-history-listing":
						 await this.AccountHistoryListing(); break;

					case "account-history-listing-raw":
						 await this.AccountHistoryListing(false); break;

					case "voucher-receive-validate":
						 await this.VoucherReceiveValidate(); break;

					case "voucher-receive-effectuate":
						 await this.VoucherReceiveEffectuate(); break;

					case "vxuri-analyze":
						 await this.VxUriAnalyze(); break;

					default:
						// Any action outside the table fails with an ArgumentException, which the
						// catch below records before rethrowing.
						throw new ArgumentException($"E4564-02: wallet action {(this.Command.Action ?? "default").Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not supported.");
				}
			 }
			 catch (Exception x)
			 {
				// Keeps the exception so the finally block can log it; the bare throw rethrows it
				// with its original stack.
				error = x;
				throw;
			 }
			 finally
			 {
				if (this.ShouldTrace(error))
				{
					// Prunes only the copy used for logging, since the exception has already been
					// rethrown.
					error = error?.PruneToSignificant();
					Log.Create(error == null ? LogSeverity.Status : LogSeverity.Error)
							.WithHeader($"M4590-13: CHAT operation WALLET ({this.ActionCode})" + (error != null ? $" failed [{error.GetType().Name}]" : " completed") + (error == null ? ":" : $":\n{error.ToSummaryString()}"))
							.WithFormattedData(this.Command)
							.WithFormattedData(this.Context.Result)
							.WithExceptionData(error)
							.Submit();
				}
			 }
		}

		private async Task SchemeListing()
		{
			this.Context.AddResult(await this.Manager.GetSchemeInfos());
		}

		private async Task WalletInstall()
		{
			// When Collections is not an DORLERIAWorkspace, nothing is installed and no status
			// result is added.
			if (this.Collections is DORLERIAWorkspace workspace) 
			{
				// Installs the wallet into the workspace and then adds a status result, so the
				// caller sees whether the install took effect.
				await WalletFactory.Install(workspace);
				await this.WalletStatusInquiry();
			}
		}

		private async Task WalletStatusInquiry()
		{
			var result = new WalletStatusResult();

			try 
			{
				// Reads the accounts manifest entry only to learn whether it exists. A
				// FileNotFoundException leaves IsInstalled unset, and any other exception
				// propagates.
				await this.Server.Workspace.ManifestCache.GetEntry(WalletFactory.AccountsPath);
				result.IsInstalled = true;
			} 
			catch (FileNotFoundException) 
			{}

			this.AddResult(result);
		}

		private async Task AccountListing()
		{
			// Initializes the manager before it reads account infos.
			await this.Manager.Initialize();
			var result = await this.Manager.GetAccountInfos();

			foreach (var info in result.Infos)
			{
				// Marks each account as a child item so its menu flags differ from those of a
				// single account's status view.
				this.PopulateMenuActions(info, true);
			}

			this.Context.AddResult(result);
		}

		private async Task AccountOpen(bool createif = false)
		{
			// Uses the server's default security; CreateIf is true only for the "account-create"
			// action.
			var parameters = new AccountOpenParameters
			{
				SchemeURI = this.Command.SchemeURI,
				Security = this.Server.DefaultSecurity,
				AccountLabel = this.Command.AccountLabel,
				CreateIf = createif,
			};

			this.Trace(this.Verbose, $"M4589-11: account open parameters:", parameters.ToDebugString());
			var result = await this.Manager.OpenAccount(parameters);
			this.Trace(this.Verbose, $"M4589-11: account open result:", result.ToDebugString());
			this.AddResult(result);
		}

		private async Task AccountStatus()
		{
			// Installs or checks the wallet first, so the context receives a WalletStatusResult
			// ahead of the account status result.
			await this.WalletInstall();
			var result = await this.Manager.GetAccountStatus(this.Command.AccountURI);
			this.PopulateMenuActions(result);

			this.AddResult(result);
		}

		private async Task AccountExport()
		{
			// Buffers the whole export in memory so that it can be sent as a Base64 attachment.
			using (var ms = new MemoryStream()) 
			{
				await this.Manager.ExportAccount(Command.AccountURI, ms);
				// Reads the status only to name the attachment; GetFileName drops any directory
				// part of the account's file name.
				var info = await this.Manager.GetAccountStatus(Command.AccountURI);
				this.AddResult(new MessageAttachment { FileName = System.IO.Path.GetFileName(info.FileName), Content = Convert.ToBase64String(ms.ToArray()) });
			}
		}

		private async Task AccountHistoryListing(bool decorate = true)
		{
			RecordSetPaginationResult? pgr = null;
			var parameters = new WalletHistoryParameters();
			var ppaging = this.Command.Pagination;

			// Without pagination input, default WalletHistoryParameters are used and no pagination
			// result is added.
			if (ppaging != null) 
			{
				parameters.Offset = ppaging.Skip;
				// A Top of zero or less falls back to 10, so Top 0 gives Fetch 10 and Top 25 gives
				// Fetch 25.
				parameters.Fetch = 0 < ppaging.Top ? ppaging.Top : 10;
				parameters.SortingKey = ppaging.SortingKey;
				parameters.Descending = ppaging.SortDescending;

				pgr = new RecordSetPaginationResult();
				// Echoes the effective page size, which may differ from the requested Top, to the
				// caller.
				pgr.Top = parameters.Fetch;
				pgr.Skip = ppaging.Skip;
			}

			var result = await this.Manager.ReadAccountHistory(this.Command.AccountURI, parameters);

			// The raw listing skips all resource IDs and menu actions and returns the records as
			// the manager read them.
			if (decorate) {
				this.PopulateMenuActions(result.Info);

				foreach (var record in result.Records) 
				{
					// The doubled braces give literal braces: a RecordType of Transfer yields
					// "{CHAT.R.Account.History.Transfer}".
					record.RecordTypeRID = $"{{CHAT.R.Account.History.{record.RecordType}}}";

					// An Unspecified disposition leaves CoinStatusRID unset.
					if (record.CoinDisposition != TransferDisposition.Unspecified)
					{
						record.CoinStatusRID = $"{{CHAT.R.Coin.Status.{record.CoinDisposition.ToString()}}}";
					}

					record.Actions = this.PopulateMenuActions(record);
				}
			}

			if (pgr != null) {
				// The pagination result takes its total from the manager and is added before the
				// records.
				pgr.Total = result.TotalCount;
				this.AddResult(pgr);
			}

			this.AddResult(result);
		}

		private async Task VoucherKindListing()
		{
			this.AddResult(VoucherUnitFactory.GetDefaultVoucherUnits());
			// Awaits a completed task so the method keeps the async Task shape of the other
			// handlers.
			await Task.FromResult(0);
		}

		private async Task VoucherTransferValidate()
		{
			this.AddResult(await this.ValidateTransfer());
		}

		private async Task VoucherTransferStatus(bool inquirecoin = false)
		{
			var accounturi = this.Command.AccountURI;
			var record = await this.Manager.ReadBlock(accounturi, this.Command.BlockKey);

			// Only transfer blocks carry the coin and amount that PopulateTransferStatus copies.
			if (!record.IsTransfer) {
				throw new ArgumentException($"E4598-20: specified block is not a transfer.");
			}

			var info = await this.Manager.GetAccountStatus(accounturi);
			var result = this.PopulateTransferStatus(info, record);

			if (inquirecoin) {
				TransferInquiryResult inquiry;

				if (record.Transfer != null && record.Transfer.Coin != null) 
				{
					inquiry = await this.Manager.InquireCoin(accounturi, record.Transfer.Coin);

					// Only a stored InFlight disposition is replaced, and only when the coin
					// inquiry does not report Received. For example, InFlight with an inquiry of
					// Unspecified becomes Unspecified, while InFlight with Received stays
					// InFlight.
					result.Disposition = result.Disposition switch
					{
						TransferDisposition.InFlight when inquiry.Disposition != TransferDisposition.Received => inquiry.Disposition,
						_ => result.Disposition,
					};

					// Forwards is set only when the inquiry returned at least one report.
					if (inquiry.Reports?.Any() == true) {
						result.Forwards = new WalletReportCollection
						{
							Reports = inquiry.Reports
						};
					}
				} 
				else 
				{
					// Without a coin, the inquiry is skipped with a warning and the disposition is
					// cleared to Unspecified.
					this.Warning(true, $"E5070-19: transfer coin unavailable.");
					result.Disposition = TransferDisposition.Unspecified;
				}
			}

			// Runs after the disposition is final, because the in-flight menu flag is read from
			// it.
			this.DecorateTransferStatus(result);
			this.AddResult(result);
		}

		private async Task VoucherTransferEffectuate()
		{
			// Validates the account and the amount first, so a missing or malformed amount aborts
			// before any transfer is made.
			var result = await this.ValidateTransfer();

			var parameters = new TransferParameters
			{
				Amount = result.TransactionAmount,
				ReferenceText = result.ReferenceText,
				ReferenceURI = result.ReferenceURI,
				ExpirationDate = result.ExpirationDate,
			};

			result.Transfer = await this.Manager.Transfer(this.Command.AccountURI, parameters);

			// Marks the new transfer as InFlight so the decoration below offers the in-flight
			// actions.
			result.Disposition = TransferDisposition.InFlight;
			this.DecorateTransferStatus(result);
			this.AddResult(result);
		}

		private async Task VoucherTransferRevert()
		{
			// Reverting passes the command's transfer text to Receive for the same account.
			this.AddResult(await this.Manager.Receive(this.Command.AccountURI, this.Command.TransferText));
		}

		private async Task VoucherTransferSendReport()
		{
			var accounturi = this.Command.AccountURI;
			var record = await this.Manager.ReadBlock(accounturi, this.Command.BlockKey);

			// Builds a "Message" report that ties the block's coin to a publication and a
			// recipient, then writes it to the account history.
			WalletTransferReport cointransfer = new WalletTransferReport();
			cointransfer.Kind = "Message";
			cointransfer.Coin = record.Transfer.Coin;
			cointransfer.PublicationIdentifier = this.Command.PublicationIdentifier;
			// Takes the timestamp from UniqueTimeSource rather than the system clock.
			cointransfer.Timestamp = UniqueTimeSource.GetUniqueTime();
			cointransfer.Recipient = this.Command.Recipient;

			await this.Manager.WriteHistory(accounturi, cointransfer);

			var result = new WalletCaptureResult();
			result.Capture = cointransfer;
			this.AddResult(result);
		}

		private string GetTransferText()
		{
			string? ttext;

			// Non-blank TransferText takes precedence over FileName; when neither is given, the
			// method throws.
			if (!string.IsNullOrWhiteSpace(this.Command.TransferText)) {
				ttext = this.Command.TransferText;
			} else if (this.Command.FileName is string fname) {
				// Reads the whole file from the collections store as the transfer text.
				using (var reader = new StreamReader(this.Collections.OpenRead(PathBuilder.Parse(fname))))
				{
					ttext = reader.ReadToEnd();
				}
			} else {
				throw new ArgumentException("E4604-16: voucher transfer-text or coin unavailable.");
			}

			return ttext;
		}

		private async Task VoucherReceiveValidate()
		{
			var transfertext = this.GetTransferText();
			var result = await this.Manager.TryDecodeReceive(transfertext);
			result.TransferText = transfertext;

			var aurifilter = this.Command.AccountURI;

			// The command's account is kept only if it is among the accounts decoded from the
			// transfer; otherwise AccountURI stays as TryDecodeReceive set it.
			if (aurifilter != null && result.Accounts.Where(a => a.AccountURI == aurifilter).Any()) 
			{
				result.AccountURI = aurifilter;
			}

			this.AddResult(result);
		}

		private async Task VoucherReceiveEffectuate()
		{
			var transfertext = this.GetTransferText();
			this.AddResult(await this.Manager.Receive(this.Command.AccountURI, transfertext));
		}

		private async Task VoucherHonorationBind()
		{
			var publicationidentifier = this.Command.PublicationIdentifier;

			// Builds the wallet reference from the account and the block, so account "acc1" and
			// block "b7" give "wallet:acc1/b7".
			var refuri = $"wallet:{this.Command.AccountURI}/{this.Command.BlockKey}";
			var rparams = new PublicationReportParameters();
			rparams.Actor = this.UserName;
			rparams.ManifestKind = ManifestKind.Message;
			rparams.References = new List<PublicationReference>();
			rparams.References.Add(new PublicationReference { Relation = "HonoredBy", PublicationIdentifier = refuri });

			// Adds the second reference, HonoredVia, only when a message identifier is given.
			if (this.Command.MessageIdentifier is string mref) {
				rparams.References.Add(new PublicationReference { Relation = "HonoredVia", PublicationIdentifier = mref });
			}

			this.Collections.GetService(out IPublicationManager manager);
			this.Trace(true, $"W5105-11: @VoucherHonorationBind:", rparams.ToDebugString());
			// Reports an Honored event on the publication; this action adds no result to the
			// context.
			await manager.Report(publicationidentifier, PublicationEventKind.Honored, rparams);
		}

		private Task VxUriAnalyze()
		{
			// Adds an empty notification; no analysis is done here.
			var result = new VxUriNotification();
			this.AddResult(result);
			return Task.FromResult(0);
		}

		private VoucherAmount ValidateAmount(AccountInfo ainfo, VoucherAmount? argument)
		{
			decimal dvalue;

			// A missing or blank amount and an unparsable amount fail with different error codes;
			// TryParse uses the current culture.
			if (string.IsNullOrWhiteSpace(argument?.AmountText)) {
				throw new ArgumentException($"E4605-04: amount specification required.");
			} else if (!decimal.TryParse(argument.AmountText, out dvalue)) {
				throw new ArgumentException($"E4594-08: amount malformed.");
			}

			// Without an explicit unit the account's voucher kind is used, so "12.50" becomes
			// 12.50 in that kind.
			var unit = argument.Unit ?? ainfo.VoucherKind;
			return VoucherAmountOperations.FromDecimal(dvalue, unit);
		}

		private TransferStatus PopulateTransferStatus(AccountInfo info)
		{
			return new TransferStatus
			{
				SchemeHeaderRID = info.SchemeHeaderRID,
				AccountLabel = info.AccountLabel,
				Info = info,
			};
		}

		private void DecorateTransferStatus(TransferStatus result)
		{
			var flags = new ChatItemMenuFlags();
			flags.isvouchertransfer = true;
			// Only the InFlight disposition enables the in-flight menu entries.
			flags.iscoininflight = result.Disposition == TransferDisposition.InFlight;
			result.Actions = ChatMenuFactory.GetActions(flags).ToList();
		}

		private TransferStatus PopulateTransferStatus(AccountInfo info, AccountHistoryRecord record)
		{
			// Starts from the account-level fields, then copies the stored transfer's amount,
			// disposition, references and transfer from the history record.
			var result = this.PopulateTransferStatus(info);

			result.TransactionAmount = record.TransactionAmount;
			result.Disposition = record.CoinDisposition;
			result.ReferenceText = record.ReferenceText;
			result.ReferenceURI = record.ReferenceURI;
			result.Transfer = record.Transfer;

			return result;
		}

		private async Task<TransferStatus> ValidateTransfer()
		{
			var info = await this.Manager.GetAccountStatus(this.Command.AccountURI);
			var result = this.PopulateTransferStatus(info);
			
			// The amount's unit falls back to this account's voucher kind.
			result.TransactionAmount = this.ValidateAmount(info, this.Command.TransactionAmount);
			result.ReferenceText = this.Command.ReferenceText;
			result.ReferenceURI = this.Command.ReferenceURI;

			return result;
		}

		private void PopulateMenuActions(AccountInfo info, bool ischild = false)
		{
			var flags = new ChatItemMenuFlags()
			{
				ischild = ischild,
				isaccount = true,
			};

			// Replaces any actions the account info already had.
			info.Actions = ChatMenuFactory.GetActions(flags).ToList();
		}

		/// <summary>
		/// Returns the actions rather than assigning them, and the caller stores them on the
		/// record.
		/// </summary>
		private List<object> PopulateMenuActions(AccountHistoryRecord record)
		{
			var flags = new ChatItemMenuFlags()
			{
				isvouchertransaction = true,
				isvoucherreceive = record.IsReceive,
				isvouchertransfer = record.IsTransfer,
				iscoininflight = record.CoinDisposition == TransferDisposition.InFlight,
				ischild = true,
			};

			return ChatMenuFactory.GetActions(flags).ToList();
		}
	}
}
