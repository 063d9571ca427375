/*
 * Runs one wallet account as an event-driven state machine over its account document. Each public
 * method queues a typed event and returns that event's task, and the handler registered for the
 * event type completes it at once, parks it, or passes it to background work. Loading reads the
 * document and moves to Ready or NotFound; Establish takes NotFound through Creating and back to
 * Loading; transactions move Ready to Working and back; errors end in Failed. Events parked while
 * loading or creating are queued again on the next settled state. All document access goes through
 * OpenDocument and CloseDocument, which hold an in-process lock and the entry lock.
 */
namespace Applications.Chat.Services.Wallet {
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Threading;
    using System.IO;
    using System.Xml;
    using Common;
    using Common.Stateful;
    using Applications.Chat.Diagnostics;
    using Applications.Chat.Data.Wallet;
    using Applications.Chat.Data.Wallet.Abstract;
    using Security.Context;

    public abstract class Account : StatefulObject {
        /// <summary>
        /// Registers one handler per event type, so each queued event is dispatched to its matching
        /// Process method. Key is the SHA-256 of the URI.
        /// </summary>
        public Account(IAccountEntry entry, AccountOpenParameters parameters) {
            this.ID = ObjectNumberFactory.GetNextID();
            this.Entry = entry ?? throw new ArgumentNullException(nameof(entry));
            this.Parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
            this.URI = parameters.AccountURI ?? throw new ArgumentNullException("account-uri");
            this.Key = this.URI.ToSHA256();
            // Scheme is read through Entry, so Entry must already be assigned here; without an
            // explicit unit the first voucher kind's unit is used, and First throws if the scheme
            // lists none.
            this.VoucherUnit = parameters.VoucherUnit ?? this.Scheme.VoucherKinds.Kinds.First().Unit;
            this._statuswaiters = new WaitableEventQueue<WaitableEvent>();
            this._transactionwaiters = new WaitableEventQueue<WaitableEvent>();
            // Starts with an empty snapshot so Info has something to clone before any settled
            // state has been reached.
            this._mostrecent = new AccountInfo { };
            AddHandler<OpenEvent>(this.ProcessOpen);
            AddHandler<EstablishEvent>(this.ProcessEstablish);
            AddHandler<LoadCompleteEvent>(this.ProcessLoadComplete);
            AddHandler<CreateCompleteEvent>(this.ProcessCreateComplete);
            AddHandler<UpdateBalanceEvent>(this.ProcessUpdateBalance);
            AddHandler<ReadHistoryEvent>(this.ProcessReadHistory);
            AddHandler<ReadBlockEvent>(this.ProcessReadBlock);
            AddHandler<ReceiveEvent>(this.ProcessReceive);
            AddHandler<TransferEvent>(this.ProcessTransfer);
            AddHandler<TransactionCompletedEvent>(this.ProcessTransactionCompleted);
            AddHandler<InquireCoinEvent>(this.ProcessInquireCoin);
            AddHandler<ExportEvent>(this.ProcessExport);
            AddHandler<WriteHistoryEvent>(this.ProcessWriteHistory);
            AddHandler<ErrorEvent>(this.ProcessError);
        }

        protected virtual bool Verbose {
            get { return ClassTrace.IsTraceEnabled(typeof(WalletAccountVerboseTraceFlag)); }
        }

        protected override bool ShowEvents {
            get { return base.ShowEvents || ClassTrace.IsTraceEnabled(typeof(WalletAccountEventsTraceFlag)); }
        }

        /// <summary>
        /// Produces a form like TypeName(&lt;short key&gt;,*,12): the star shows the object is
        /// processing an event, an underscore that it is idle, and the last part is the ID.
        /// </summary>
        public override string ToString() {
            return this.GetType().Name + "(" + this.Key.To7String() + "," + (this.IsProcessing ? "*" : "_")
                + "," + this.ID.ToString() + ")";
        }

        /// <summary>
        /// Throws ApplicationException with the given message, or with the generic message when
        /// none is given.
        /// </summary>
        protected void Check(bool condition, string message = null) {
            if (!condition) throw new ApplicationException(message ?? "E4592-08: CHAT account check.");
        }

        /// <summary>
        /// Builds a fresh AccountInfo snapshot and swaps it in whole, so readers of Info never see
        /// a half-built one. It must run inside event processing, where State is stable.
        /// </summary>
        private void UpdateAccountInfo() {
            this.Check(this.IsProcessing, "R4599-02: synchronization required.");
            AccountInfo update = new AccountInfo { };
            update.SchemeURI = this.Scheme.SchemeURI;
            update.AccountURI = this.URI;
            update.AccountLabel = this.Parameters.AccountLabel;
            update.OwnerUPN = this.Parameters.Security.UserName;
            update.VoucherKind = this.VoucherUnit;
            update.FileName = this.Entry.FileName;
            // Only Ready converts the running decimal total into a VoucherAmount in the account's
            // unit; other states leave Balance unassigned.
            if (this.State is Ready) {
                update.Disposition = AccountDisposition.Active;
                update.Balance = VoucherAmountOperations.FromDecimal(this._totaldamount, this.VoucherUnit);
            } else if (this.State is NotFound) {
                update.Disposition = AccountDisposition.NotExisting;
            } else if (this.State is Failed) {
                update.Disposition = AccountDisposition.Unavailable;
            }
            // The resource id is derived from the disposition name, for example Active gives
            // {CHAT.R.AccountDisposition.Active}.
            update.DispositionRID = "{CHAT.R.AccountDisposition." + update.Disposition.ToString() + "}";
            update.SchemeHeaderRID = this.Scheme.HeaderRID;
            this.Trace(this.Verbose, "M4593-25: account info updated in state [" + this.State?.ToString() + "]"
                + (update.Balance != null ? " (Balance: " + update.Balance.AmountText + ")" : "") + ":"
                , ObjectDebugFormatter.ToDebugString(update));
            this._mostrecent = update;
        }

        /// <summary>
        /// Every public operation just queues its event and hands back the event's task, which
        /// completes only when a handler or background work calls Complete on that event.
        /// </summary>
        public virtual Task<AccountInfo> Open() {
            return this.QueueEvent(new OpenEvent { }).Task;
        }

        public Task<AccountInfo> Establish() {
            return this.QueueEvent(new EstablishEvent { }).Task;
        }

        public Task Export(Stream destination) {
            return this.QueueEvent(new ExportEvent(destination)).Task;
        }

        public Task<AccountHistoryCollection> ReadHistory(WalletHistoryParameters parameters) {
            return this.QueueEvent(new ReadHistoryEvent(parameters)).Task;
        }

        public Task<WalletCaptureResult> WriteHistory(WalletElement element) {
            return this.QueueEvent(new WriteHistoryEvent(element)).Task;
        }

        public Task<AccountHistoryRecord> ReadBlock(string blockkey) {
            return this.QueueEvent(new ReadBlockEvent(blockkey)).Task;
        }

        public Task<TransferInquiryResult> InquireTransfer(TransferInquiryRequest argument) {
            return this.QueueEvent(new InquireCoinEvent(argument)).Task;
        }

        public Task<TransferResult> Transfer(TransferParameters parameters) {
            return this.QueueEvent(new TransferEvent(parameters)).Task;
        }

        public Task<ReceiveResult> Receive(ReceiveParameters parameters) {
            return this.QueueEvent(new ReceiveEvent(parameters)).Task;
        }

        /// <summary>
        /// Refreshes the snapshot for the three settled states before the side effects run, so
        /// waiters that are queued again or failed here already see current Info. Loading starts
        /// LoadWork on a background task, and Creating starts CreateWork, whose continuation queues
        /// CreateCompleteEvent. Ready and NotFound queue the parked events again; Failed fails
        /// them.
        /// </summary>
        protected override void OnEnterState(StateBase snew) {
            base.OnEnterState(snew);
            if (this.State is Ready || this.State is NotFound || this.State is Failed) {
                this.UpdateAccountInfo();
            }
            if (snew is Loading) Task.Factory.StartNew(this.LoadWork);
            else if (snew is Ready) this.CompleteStatusWaiters(null);
            else if (snew is NotFound) {
                this.ClearDocument();
                this.CompleteStatusWaiters(null);
            } else if (snew is Creating) this.CreateWork().ContinueWith(this.CreateComplete);
            else if (snew is Failed failed) {
                this.ClearDocument();
                // Pending transactions are failed with the same error before the status waiters,
                // so nothing stays parked once the account has failed.
                this._transactionwaiters.Complete(failed.Error, null);
                this.CompleteStatusWaiters(failed.Error);
            }
        }

        /// <summary>
        /// The states are marker types tested with "is"; only Failed carries data, the error that
        /// caused it.
        /// </summary>
        private class Loading : StateBase { }
        private class NotFound : StateBase { }
        private class Creating : StateBase { }
        private class Ready : StateBase { }
        private class Working : StateBase { }
        private class Failed : StateBase {
            public Exception Error { get; }

            public Failed(Exception error) {
                this.Error = error;
            }
        }

        /// <summary>
        /// Events derived from WaitableEventTaskBase carry a caller-facing task and, where typed, a
        /// parameter and a Result. Plain EventBase events are internal notifications queued by
        /// background work.
        /// </summary>
        protected class OpenEvent : WaitableEventTaskBase<AccountInfo> { }
        protected class EstablishEvent : WaitableEventTaskBase<AccountInfo> { }
        protected class ExportEvent : WaitableEventTaskBase<int> {
            public Stream Destination { get; }

            public ExportEvent(Stream destination) {
                this.Destination = destination;
            }
        }
        protected class LoadCompleteEvent : EventBase { }
        protected class ErrorEvent : EventBase {
            public readonly Exception Error;
            public ErrorEvent(Exception error) {
                this.Error = error;
            }
        }
        protected class CreateCompleteEvent : EventBase {
            public Exception Error { get; }

            public CreateCompleteEvent(Exception error) {
                this.Error = error;
            }
        }
        /// <summary>
        /// IsAbsolute replaces the running total; otherwise DAmount is added to it.
        /// </summary>
        protected class UpdateBalanceEvent : EventBase {
            public decimal DAmount { get; }
            public bool IsAbsolute { get; }

            public UpdateBalanceEvent(decimal damount, bool absolute) {
                this.DAmount = damount;
                this.IsAbsolute = absolute;
            }
        }
        protected class ReadHistoryEvent : WaitableEventTaskBase<WalletHistoryParameters, AccountHistoryCollection> {
            public ReadHistoryEvent(WalletHistoryParameters parameters) : base(parameters) { }
        }
        protected class WriteHistoryEvent : WaitableEventTaskBase<WalletElement, WalletCaptureResult> {
            public WriteHistoryEvent(WalletElement parameters) : base(parameters) { }
        }
        protected class ReadBlockEvent : WaitableEventTask<AccountHistoryRecord> {
            public string BlockKey { get; }

            public ReadBlockEvent(string blockkey) {
                this.BlockKey = blockkey;
            }
        }
        protected class InquireCoinEvent : WaitableEventTaskBase<TransferInquiryRequest, TransferInquiryResult> {
            public InquireCoinEvent(TransferInquiryRequest parameters) : base(parameters) { }
        }
        protected class TransferEvent : WaitableEventTaskBase<TransferParameters, TransferResult> {
            public TransferEvent(TransferParameters parameters) : base(parameters) { }
        }
        protected class ReceiveEvent : WaitableEventTaskBase<ReceiveParameters, ReceiveResult> {
            public ReceiveEvent(ReceiveParameters parameters) : base(parameters) { }
        }
        /// <summary>
        /// Carries the original transaction event, so it can be completed only after the account
        /// has returned to Ready.
        /// </summary>
        protected class TransactionCompletedEvent : EventBase {
            public Exception Error { get; }
            public WaitableEvent Previous { get; }

            public TransactionCompletedEvent(WaitableEvent previous, Exception error) {
                this.Previous = previous;
                this.Error = error;
            }
        }

        /// <summary>
        /// Serializes document access within this instance across LoadWork, CreateWork,
        /// transactions and WriteHistoryWork. DocumentHandle owns the lock releaser, and disposing
        /// the handle releases the lock.
        /// </summary>
        private readonly AsyncLock _accountlock = new AsyncLock();
        protected class DocumentHandle : IDisposable {
            private IDisposable releaser;
            public DocumentHandle(IDisposable releaser) {
                this.releaser = releaser;
            }
            public void Dispose() {
                this.releaser.Dispose();
            }
        }

        /// <summary>
        /// The running balance as a decimal; it changes only in Loading or Working, and it is
        /// published through the snapshot when the account enters Ready.
        /// </summary>
        private decimal _totaldamount = 0;
        private AccountInfo _mostrecent;
        /// <summary>
        /// Holds events parked while Loading or Creating; they are queued again or failed when the
        /// account reaches a settled state.
        /// </summary>
        private readonly WaitableEventQueue<WaitableEvent> _statuswaiters;
        /// <summary>
        /// Holds transactions that arrive while another one is Working; they are released one at a
        /// time as each transaction completes.
        /// </summary>
        private readonly WaitableEventQueue<WaitableEvent> _transactionwaiters;
        /// <summary>
        /// The document capture taken at the last close; OpenDocument tries to resume from it on
        /// the next open.
        /// </summary>
        private AccountXmlCapture _abcapture;

        /// <summary>
        /// Only the first call acts: from Initial it takes a snapshot and enters Loading, which
        /// starts LoadWork. Later calls find another state and do nothing.
        /// </summary>
        private void Initialize() {
            if (this.State is Initial) {
                this.UpdateAccountInfo();
                this.SetState(new Loading());
            }
        }

        /// <summary>
        /// Trace for a first Open: Initial becomes Loading and the event is parked; when loading
        /// ends in Ready it is queued again, hits the Ready branch and completes. Creating, Working
        /// and Failed fail the task with InvalidOperationException.
        /// </summary>
        private void ProcessOpen(OpenEvent e) {
            bool queued = false; Exception error = null;
            try {
                this.Initialize();
                if (this.State is Loading) queued = this._statuswaiters.Enqueue(e);
                else if (this.State is Ready) { /* noop: queued = false, error = null */ }
                else if (this.State is NotFound) { /* noop: queued = false, error = null */ }
                else throw new InvalidOperationException(
                    "E4590-28: account can not be opened in state [" + this.State?.ToString() + "].");
            } catch (Exception exception) { error = exception; }
            // Events that were parked are completed later by whoever dequeues them, so only
            // unparked ones are completed here, with or without an error.
            if (!queued) e.Complete(error);
        }

        /// <summary>
        /// Every exception is caught into an ErrorEvent, because an async void method gives callers
        /// no task to observe. The document is read only when it holds parameters.
        /// </summary>
        private async void LoadWork() { // results with LoadCompleteEvent or ErrorEvent; <document handle>
            DocumentHandle handle = null; EventBase loadstatus;
            try {
                handle = await this.OpenDocument();
                this.IsRegistered = await this.RegistrationCheck();
                this.Trace(this.Verbose, "M4592-05: account [" + this.ToString() + "] disposition ("
                    + (this.Document.Parameters != null ? "P" : " ") + (this.IsRegistered ? "R" : " ") + ")");
                if (this.Document.Parameters != null) {
                    this.HasParameters = true;
                    await this.LoadFile();
                }
                loadstatus = new LoadCompleteEvent { };
            } catch (Exception exception) { loadstatus = new ErrorEvent(exception); } finally {
                await this.CloseDocument(handle);
            }
            // The outcome is queued only after the finally block has closed the document, so the
            // state change it triggers never overlaps this hold on the lock.
            this.QueueEvent(loadstatus);
        }

        /// <summary>
        /// Writes the account parameters and the registration under the document lock; failures are
        /// not caught here but flow through the task to CreateComplete.
        /// </summary>
        private async Task CreateWork() { // <document handle>
            DocumentHandle handle = null;
            try {
                handle = await this.OpenDocument();
                this.Document.WriteParameters(new WalletAccountParameters { Scheme = this.Scheme.SchemeURI,
                    Label = this.Parameters.AccountLabel, Owner = this.Owner.UserName, Unit = this.VoucherUnit });
                await this.RegistrationWrite();
            } finally { await this.CloseDocument(handle); }
        }

        private void CreateComplete(Task t) {
            // t.Exception is null on success and an AggregateException on failure, which decides
            // the branch in ProcessCreateComplete.
            this.QueueEvent(new CreateCompleteEvent(t.Exception));
        }

        /// <summary>
        /// Ready needs both a positive registration check and stored parameters; anything less
        /// counts as NotFound.
        /// </summary>
        private void ProcessLoadComplete(LoadCompleteEvent e) {
            if (this.State is Loading) {
                if (this.IsRegistered && this.HasParameters) this.SetState(new Ready { });
                else this.SetState(new NotFound { });
            } else this.ReportUnhandledEvent(e);
        }

        /// <summary>
        /// Initialize runs outside the try block, so its exceptions are not turned into a failed
        /// task here. Trace from Initial: the event parks in Loading; on NotFound it is queued
        /// again and starts Creating, where it parks again; after CreateComplete the account loads
        /// once more and the event completes in Ready.
        /// </summary>
        private void ProcessEstablish(EstablishEvent e) {
            bool queued = false; Exception error = null;
            this.Initialize();
            try {
                if (this.State is Loading || this.State is Creating) queued = this._statuswaiters.Enqueue(e);
                else if (this.State is NotFound) {
                    this.SetState(new Creating { });
                    queued = this._statuswaiters.Enqueue(e);
                } else if (this.State is Ready) { /* noop: queued = false, error = null */ }
                else throw new InvalidOperationException(
                    "E4590-24: account can not be established in state [" + this.State?.ToString() + "].");
            } catch (Exception exception) { error = exception; }
            if (!queued) e.Complete(error);
        }

        /// <summary>
        /// A creation error goes through ErrorEvent into Failed; success reloads from Loading, so
        /// the freshly written document is read back and checked like any other.
        /// </summary>
        private void ProcessCreateComplete(CreateCompleteEvent e) {
            if (this.State is Creating) {
                Exception error = e.Error;
                if (error != null) this.QueueEvent(new ErrorEvent(error));
                else this.SetState(new Loading());
            } else this.ReportUnhandledEvent(e);
        }

        /// <summary>
        /// Accepted only while Loading or Working, the two states in which the balance may be
        /// rebuilt or changed.
        /// </summary>
        private void ProcessUpdateBalance(UpdateBalanceEvent e) {
            if (this.State is Loading || this.State is Working) {
                if (e.IsAbsolute) this._totaldamount = e.DAmount;
                else this._totaldamount += e.DAmount;
            } else this.ReportUnhandledEvent(e);
        }

        /// <summary>
        /// Direct form for use from load or transaction work. factor gives the sign, for example
        /// factor -1 with an amount worth 5 adds -5 to the total; isabsolute sets the total
        /// instead.
        /// </summary>
        protected void UpdateBalance(int factor, VoucherAmount amount, bool isabsolute = false) {
            this.Check(this.State is Loading || this.State is Working,
                "E4599-06: cannot update balance in state [" + this.State?.ToString() + "].");
            decimal nextamount = factor * VoucherAmountOperations.ToDecimal(amount);
            if (isabsolute) this._totaldamount = nextamount;
            else this._totaldamount += nextamount;
        }

        private void ProcessReadHistory(ReadHistoryEvent e) {
            this.DispatchTransaction(e, async (ReadHistoryEvent u) => {
                u.Result = await this.ReadHistoryWork(e.Parameters);
            });
        }

        /// <summary>
        /// Runs synchronously inside the handler and only in Ready, without opening the document or
        /// taking the lock.
        /// </summary>
        private void ProcessReadBlock(ReadBlockEvent e) {
            Exception error = null;
            try {
                if (this.State is Ready) {
                    e.Result = this.ReadBlockWork(e.BlockKey);
                } else throw new InvalidOperationException("E4594-66: cannot read block in state [" + this.State?.ToString() + "].");
            } catch (Exception exception) { error = exception; }
            e.Complete(error);
        }

        private void ProcessReceive(ReceiveEvent e) {
            this.DispatchTransaction(e, async (ReceiveEvent u) => {
                u.Result = await this.ReceiveWork(u.Parameters);
            });
        }

        /// <summary>
        /// Loading parks the event until the account is Ready; Ready switches to Working and runs
        /// the work in the background; Working queues the event behind the running transaction. A
        /// true queued flag means a later TransactionCompletedEvent completes the event.
        /// </summary>
        private void DispatchTransaction<E>(E e, Func<E, Task> handler) where E : WaitableEvent {
            bool queued = false; Exception error = null;
            try {
                if (this.State is Loading) queued = this._statuswaiters.Enqueue(e);
                else if (this.State is Ready) {
                    this.SetState(new Working());
                    Task.Factory.StartNew(() => this.TransactionWork(e, handler));
                    queued = true;
                } else if (this.State is Working) queued = this._transactionwaiters.Enqueue(e);
                else throw new InvalidOperationException(
                    "E4599-01: cannot dispatch [" + e?.ToString() + "] in state [" + this.State?.ToString() + "].");
            } catch (Exception exception) { error = exception; }
            if (!queued) e.Complete(error);
        }

        /// <summary>
        /// Runs the handler between OpenDocument and CloseDocument and reports through an event
        /// rather than throwing. The caller's task is completed only from
        /// ProcessTransactionCompleted.
        /// </summary>
        private async void TransactionWork<E>(E e, Func<E, Task> handler) where E : WaitableEvent {
            Exception error = null;
            DocumentHandle handle = null;
            try {
                handle = await this.OpenDocument();
                await handler(e);
            } catch (Exception exception) { error = exception; } finally { await this.CloseDocument(handle); }
            this.QueueEvent(new TransactionCompletedEvent(e, error));
        }

        private void ProcessTransfer(TransferEvent e) {
            this.DispatchTransaction(e, async (TransferEvent u) => {
                u.Result = await this.TransferWork(u.Parameters);
            });
        }

        /// <summary>
        /// Runs the handler directly, without entering Working, so queries may overlap a running
        /// transaction. The continuation completes the event with t.Exception, which is null on
        /// success.
        /// </summary>
        private void DispatchQuery<E>(E e, Func<E, Task> handler) where E : WaitableEvent {
            bool queued = false; Exception error = null;
            try {
                if (this.State is Loading) queued = this._statuswaiters.Enqueue(e);
                else if (this.State is Ready || this.State is Working) {
                    handler(e).ContinueWith(t => e.Complete(t.Exception));
                    queued = true;
                } else throw new InvalidOperationException(
                    "E4600-12: coin inquiry not supported in state [" + this.State?.ToString() + "].");
            } catch (Exception exception) { error = exception; }
            if (!queued) e.Complete(error);
        }

        /// <summary>
        /// Returning to Ready before releasing the next waiter means that waiter is dispatched from
        /// Ready and starts its own Working cycle. The original event is completed even when the
        /// state is unexpected, through DeferredCompletionWorker rather than inside this handler.
        /// </summary>
        private void ProcessTransactionCompleted(TransactionCompletedEvent e) {
            if (this.State is Working) {
                this.SetState(new Ready());
                if (this._transactionwaiters.Count > 0) this.QueueEvent(this._transactionwaiters.Dequeue());
            } else this.ReportUnhandledEvent(e);
            DeferredCompletionWorker.Instance.QueueWork(() => e.Previous.Complete(e.Error));
        }

        /// <summary>
        /// Follows the same rules as DispatchQuery, but starts the inquiry on a background task;
        /// ReadCoinWork completes the event.
        /// </summary>
        private void ProcessInquireCoin(InquireCoinEvent e) {
            bool queued = false; Exception error = null;
            try {
                if (this.State is Loading) queued = this._statuswaiters.Enqueue(e);
                else if (this.State is Ready || this.State is Working) {
                    Task.Factory.StartNew(() => this.ReadCoinWork(e));
                    queued = true;
                } else throw new InvalidOperationException(
                    "E4600-12: coin inquiry not supported in state [" + this.State?.ToString() + "].");
            } catch (Exception exception) { error = exception; }
            if (!queued) e.Complete(error);
        }

        private void ProcessWriteHistory(WriteHistoryEvent e) {
            this.DispatchQuery(e, this.WriteHistoryWork);
        }

        private void ProcessExport(ExportEvent e) {
            // Export runs as a transaction, so no other transaction can modify the document while
            // it is copied to the destination as indented XML without a declaration.
            this.DispatchTransaction(e, (ExportEvent u) => {
                using (XmlWriter w = XmlWriter.Create(u.Destination, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true })) {
                    this.Document.CopyTo(w);
                }
                return Task.FromResult(0);
            });
        }

        /// <summary>
        /// Once Final or Failed, further errors are only reported. Otherwise the pruned error is
        /// logged and Failed is entered, which fails every waiter.
        /// </summary>
        private void ProcessError(ErrorEvent e) {
            if (this.State is Final || this.State is Failed) {
                this.ReportUnhandledEvent(e);
            } else {
                Exception error = e.Error.PruneToSignificant();
                this.Warning(true, "E4594-07: account failed: " + error.Message, error);
                this.SetState(new Failed(error));
            }
        }

        /// <summary>
        /// Without an error the parked events are queued again, so each runs in the new state;
        /// with one they fail with it.
        /// </summary>
        private void CompleteStatusWaiters(Exception error = null) {
            // Without an error each parked event is passed to QueueEvent again and handled in the
            // new state; with one, each is completed with that error and the per-event callback
            // does nothing.
            if (error == null) this._statuswaiters.Requeue(e => this.QueueEvent(e));
            else this._statuswaiters.Complete(error, e => { }
            );
        }

        /// <summary>
        /// Reads documents until ReadNextDocument returns null. Elements in the scheme namespace go
        /// to LoadHistoryElement; adf wallet elements are deserialized and passed to
        /// LoadWalletElement, where a parse or load failure only logs a warning so loading
        /// continues. Other namespaces are skipped with a warning.
        /// </summary>
        protected virtual async Task LoadFile() {
            this.Trace(this.Verbose, "W4590-27: loading history from [" + this.Document?.ToString() + "] ...");
            while (true) { // Requires finite length: XML has finite stream length and defined end...
                XmlDocument next = this.Document.ReadNextDocument();
                if (next == null) break;
                XmlElement document = next.DocumentElement;
                // A document without a root element throws here, and LoadWork turns that into an
                // ErrorEvent.
                this.Check(document != null);

                this.Trace(this.Verbose, "M5069-14: loading history element "
                    + (document.NamespaceURI + ":" + document.Name).Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " ...", document.OuterXml);
                if (document.NamespaceURI == this.Scheme.SchemeURI) { // CHAT-XHE, not adf-wallet.
                    await this.LoadHistoryElement(document);
                } else {
                    if (document.NamespaceURI == AccountXmlDocument.AdfNamespaceURI) {
                        try {
                            WalletElement element = WalletXmlSerializer.Deserialize(document);
                            await this.LoadWalletElement(element, document);
                        } catch (Exception parseerror) {
                            this.Warning(true, "W4604-08: wallet element parsing error: " + parseerror.Message, parseerror);
                        }
                    } else this.Warning(true, "E4593-03: history element namespace-uri "
                        + document.NamespaceURI.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.");
                }
            }
        }

        /// <summary>
        /// The default hook ignores the element and logs it; subclasses override it to rebuild
        /// state.
        /// </summary>
        protected virtual Task LoadHistoryElement(XmlElement root) {
            this.Warning(true, "W4590-37: element " + root.Name + " ignored:",
                ObjectDebugFormatter.ToDebugString(new {
                    Namespace = root.NamespaceURI,
                    LocalName = root.LocalName
                }));
            return Task.FromResult(0);
        }

        protected virtual Task LoadWalletElement(WalletElement element, XmlElement root) {
            this.Warning(true, "W4603-01: account ["+this?.ToString()+"] wallet element "
                + root.Name + " ignored:",
                ObjectDebugFormatter.ToDebugString(new {
                    Namespace = root.NamespaceURI,
                    LocalName = root.LocalName
                }));
            return Task.FromResult(0);
        }

        /// <summary>
        /// By default the registration check returns false, so unless a subclass overrides it,
        /// loading always ends in NotFound.
        /// </summary>
        protected virtual Task<bool> RegistrationCheck() { this.Warning(true, "W4590-26: account [" + this?.ToString()
            + "] @RegistrationCheck no effect."); return Task.FromResult(false); }
        protected virtual Task RegistrationWrite() { this.Warning(true,
            "W4591-01: account [" + this?.ToString() + "] @RegistrationWrite no effect."); return Task.FromResult(0); }
        protected virtual Task<AccountHistoryCollection> ReadHistoryWork(WalletHistoryParameters parameters) { throw new NotSupportedException(
            "E4594-17: account [" + this?.ToString() + "] does not support history."); }
        protected abstract Task<ReceiveResult> ReceiveWork(ReceiveParameters parameters);
        protected abstract Task<TransferResult> TransferWork(TransferParameters parameters);
        /// <summary>
        /// Adapts the query event: it stores the element through the overload below, then returns a
        /// result whose Capture is the same element.
        /// </summary>
        private async Task WriteHistoryWork(WriteHistoryEvent e) {
            await this.WriteHistoryWork(e.Parameters);
            e.Result = new WalletCaptureResult();
            e.Result.Capture = e.Parameters;
        }
        /// <summary>
        /// Writes the serialized element under the document lock and then feeds it to
        /// LoadWalletElement, the same path LoadFile uses, so in-memory state matches what was
        /// stored.
        /// </summary>
        protected virtual async Task WriteHistoryWork(WalletElement element) {
            DocumentHandle handle = null;
            try {
                handle = await this.OpenDocument();
                XmlElement root = WalletXmlSerializer.Serialize(element);
                this.Trace(true, LogSeverity.highlight,
                    "M5127-08: @WriteHistoryWork " + root.NamespaceURI + ":" + root.Name);
                await this.Document.WriteAsync(root);
                await this.LoadWalletElement(element, root);
            } finally { await this.CloseDocument(handle); }
        }
        protected virtual AccountHistoryRecord ReadBlockWork(string blockkey) { throw new NotSupportedException(
            "E4599-09: account [" + this?.ToString() + "] does not support block reading."); }
        /// <summary>
        /// Catches every failure and completes the event, because an async void method leaves no
        /// task to observe.
        /// </summary>
        private async void ReadCoinWork(InquireCoinEvent e) {
            Exception error = null;
            try {
                e.Result = await this.ReadCoinWork(e.Parameters);
            } catch (Exception exception) { error = exception; }
            e.Complete(error);
        }
        protected virtual Task<TransferInquiryResult> ReadCoinWork(TransferInquiryRequest parameters) { throw new NotSupportedException(
            "E4599-12: account [" + this?.ToString() + "] does not support coin inquiry."); }

        /// <summary>
        /// Takes the in-process lock first and then the entry lock. If a capture from the last
        /// close exists and cannot be resumed, it throws instead of reading the changed document.
        /// </summary>
        protected virtual async Task<DocumentHandle> OpenDocument() {
            this.Trace(true, "M5189-01: @OpenDocument ...", Log.GetStackTrace());
            var releaser = await this._accountlock.LockAsync();
            await this.Entry.Lock(true);
            if (this._abcapture != null && !await this.Document.CaptureResume(this._abcapture)) {
                throw new NotSupportedException("E5127-14: TODO: reload account-book after modification.");
            }
            return new DocumentHandle(releaser);
        }

        /// <summary>
        /// A null handle means OpenDocument never returned one, so there is nothing to release.
        /// Capture and unlock errors are only logged, and the handle is always disposed so the
        /// in-process lock is freed.
        /// </summary>
        protected virtual async Task CloseDocument(DocumentHandle handle) {
            this.Trace(true, "M5189-01: @CloseDocument ...");
            if (handle != null) {
                try {
                    if (this.Entry.Accessor.IsOpen) {
                        this._abcapture = await this.Document.CaptureCurrent();
                        this.Trace(this.Verbose, "M5126-20: **** CAPTURE **** [" + this.State?.ToString() + "]:", ObjectDebugFormatter.ToDebugString(this._abcapture));
                    }
                    await this.Entry.UnLock();
                } catch (Exception exception) { this.Trace(true, LogSeverity.error, "E5126-18: close document failed:", exception); } finally { handle.Dispose(); }
            }
        }

        private void ClearDocument() {
        }

        public bool IsRegistered { get; private set; }
        public bool HasParameters { get; private set; }
        /// <summary>
        /// Unlike the snapshot, this reads the live state and also reports Loading; Working,
        /// Creating and Initial all map to Unavailable.
        /// </summary>
        private AccountDisposition GetDisposition() {
            return this.State is Ready ? AccountDisposition.Active
                : this.State is NotFound ? AccountDisposition.NotExisting
                : this.State is Loading ? AccountDisposition.Loading
                : AccountDisposition.Unavailable;
        }

        /// <summary>
        /// Returns a clone of the last snapshot, which is refreshed only on entering Ready,
        /// NotFound or Failed.
        /// </summary>
        public AccountInfo Info => this._mostrecent.Clone();

        public AccountDisposition Disposition => this.GetDisposition();

        /// <summary>
        /// Taken from the snapshot, so during Working it still shows the balance from the last time
        /// the account was Ready.
        /// </summary>
        public VoucherAmount Balance => this.Info.Balance;

        public bool IsReady => this.State is Ready;

        public string URI { get; }

        public byte[] Key { get; }

        protected AccountOpenParameters Parameters { get; }

        protected IAccountEntry Entry { get; }

        public Scheme Scheme => Entry.Scheme;

        internal AccountXmlDocument Document => this.Entry.Document;

        public int ID { get; }

        public ISecurityContext Owner => this.Parameters.Security;

        public string VoucherUnit { get; }
        
        /// <summary>
        /// Derived from the Key, not from the entry's file name that the snapshot reports.
        /// </summary>
        internal string FileName => this.Key.To20String();
    }
}
