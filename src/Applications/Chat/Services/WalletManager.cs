/*
 * Manages a set of wallet accounts and voucher schemes behind an event-driven state machine. Calls
 * such as Initialize, OpenAccount and GetAccountStatus queue events whose handlers move the object
 * from Initial to Loading on first use. Entering Loading seeds the well-known schemes and reads
 * the stored account files on a background task, which then queues LoadCompletedEvent to reach
 * Ready or ErrorEvent to reach Failed. Waitable events that arrive during Loading are parked, then
 * requeued on Ready or failed with the load error. Accounts and schemes are cached in locked
 * dictionaries keyed by URI, and transfer, receive, export and history calls look accounts up
 * there directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Applications.Chat.Data.Wallet.Abstract;
using DORLERIA;
using DORLERIA.Collections;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using Applications.Chat.Data;
using Applications.Chat.Data.Wallet;
using Applications.Chat.Diagnostics;
using Applications.Chat.Services.Wallet;
using DORLERIA.Interfaces;
using Common;
using Common.Stateful;

namespace Applications.Chat.Services
{
    /// <summary>
    /// Only the queued calls wait for loading. ExportAccount, ReadAccountHistory, WriteHistory,
    /// ReadBlock, InquireCoin, Transfer and Receive read the account map directly. They throw
    /// FileNotFoundException for any account whose entry is not yet in the map.
    /// </summary>
    public class WalletManager : StatefulObject, IWalletManager
    {
        /// <summary>
        /// Account entries keyed by account URI, compared case-insensitively, so URIs that differ
        /// only in letter case share one entry. Every access locks the dictionary itself, because
        /// both event handlers and background tasks read it.
        /// </summary>
        private readonly Dictionary<string, AccountEntry> _accounts;
        /// <summary>
        /// Waitable events that arrived while the wallet was Loading. Entering Ready requeues them.
        /// Entering Failed, or Cleanup, completes them with an exception.
        /// </summary>
        private readonly WaitableEventQueue<WaitableEvent> _infowaiters;
        /// <summary>
        /// Scheme entries keyed by scheme URI with the default ordinal comparer, unlike the
        /// case-insensitive account map. Every access locks the dictionary.
        /// </summary>
        private readonly Dictionary<string, SchemeEntry> _schemes;
        /// <summary>
        /// Created on the first read of CertificateResolver through ValidateCertificateResolver,
        /// and reused afterwards.
        /// </summary>
        private readonly Lazy<ICertificateResolver> _certificateresolver;
        /// <summary>
        /// Entered from Initial by the first event that calls InitializeInternal. While it is
        /// current, waitable events are parked in _infowaiters.
        /// </summary>
        private class Loading : StateBase
        {
            public Loading()
            { }
        }

        /// <summary>
        /// Accounts are opened and queried only in this state. Entering it starts the notification
        /// acquirer and releases the parked events.
        /// </summary>
        private class Ready : StateBase
        {
            public Ready()
            { }
        }

        /// <summary>
        /// Holds the exception that ended loading, which is passed to every parked waiter.
        /// </summary>
        private class Failed : StateBase
        {
            public Failed(Exception error)
            {
                this.Error = error;
            }

            public Exception Error { get; }
        }

        /// <summary>
        /// Queued by Initialize. It completes at once when the wallet is already Ready, or after
        /// loading when it was parked.
        /// </summary>
        private class InitializeEvent : WaitableEventTaskBase<int>
        {
            public InitializeEvent()
            { }
        }

        /// <summary>
        /// Queued by LoadContainer after the account files were read. It moves Loading to Ready.
        /// </summary>
        private class LoadCompletedEvent : EventBase
        {
            public LoadCompletedEvent()
            { }
        }

        /// <summary>
        /// Carries the open parameters. AccountOpen sets Result to the opened account's info before
        /// completing it.
        /// </summary>
        private class AccountOpenEvent : WaitableEventTask<AccountOpenParameters, AccountInfo>
        {
            public AccountOpenEvent(AccountOpenParameters parameters)
            {
                this.Parameters = parameters;
            }

            public override AccountOpenParameters Parameters { get; }

            /// <summary>
            /// Returns only the type name, so text built from this event does not include the
            /// parameters.
            /// </summary>
            public override string ToString()
            {
                return this.GetType().Name;
            }
        }

        /// <summary>
        /// The account URI passed to the base becomes the event's Parameters, which
        /// AccountStatusWork reads back.
        /// </summary>
        private class AccountStatusEvent : WaitableEventTaskBase<string, AccountInfo>
        {
            public AccountStatusEvent(string accounturi)
                : base(accounturi)
            { }
        }

        /// <summary>
        /// Queued by LoadContainer when reading the store fails. Its error moves the wallet to
        /// Failed.
        /// </summary>
        private class ErrorEvent : EventBase
        {
            public readonly Exception Error;

            public ErrorEvent(Exception error)
            {
                this.Error = error;
            }
        }

        /// <summary>
        /// Queued by Dispose. Its handler moves the wallet to Final, whose entry action runs
        /// Cleanup.
        /// </summary>
        private class DisposeEvent : EventBase
        {
            public DisposeEvent()
            { }
        }

        /// <summary>
        /// Acquires its scheme at most once, on the first read of Scheme, and returns the same task
        /// on every later read. A faulted acquisition therefore stays faulted for this entry.
        /// </summary>
        private class SchemeEntry
        {
            private readonly Lazy<Task<Scheme>> _scheme;

            public string SchemeURI { get; }

            public Task<Scheme> Scheme
            {
                get
                {
                    return this._scheme.Value;
                }
            }

            public SchemeEntry(WalletManager parent, string schemeuri)
            {
                this.SchemeURI = schemeuri;
                // The lambda captures the parent and the URI. AcquireScheme is not called until
                // Scheme is first read.
                this._scheme = new Lazy<Task<Scheme>>(() => parent.AcquireScheme(schemeuri));
            }
        }

        public ICertificateResolver CertificateResolver
        {
            get
            {
                return this._certificateresolver.Value;
            }
        }

        public ICollectionManager Collections { get; }

        private WalletStore Store { get; }

        /// <summary>
        /// The container path segments go to the WalletStore and may be null.
        /// </summary>
        public WalletManager(ICollectionManager collections, IEnumerable<string> container = null)
        {
            this.ID = ObjectNumberFactory.GetNextID();
            this.Collections = collections;
            this.Store = new WalletStore(this.Collections, container);
            // The resolver is built lazily, on the first CertificateResolver access, not during
            // construction.
            this._certificateresolver = new Lazy<ICertificateResolver>(this.ValidateCertificateResolver);
            this._accounts = new Dictionary<string, AccountEntry>(StringComparer.InvariantCultureIgnoreCase);
            this._infowaiters = new WaitableEventQueue<WaitableEvent>();
            this._schemes = new Dictionary<string, SchemeEntry>();
            // Each event type is bound to its handler here. An event queued later runs the handler
            // that matches its type.
            this.AddHandler<InitializeEvent>(this.ProcessInitialize);
            this.AddHandler<LoadCompletedEvent>(this.ProcessLoadCompleted);
            this.AddHandler<AccountOpenEvent>(this.ProcessAccountOpen);
            this.AddHandler<AccountStatusEvent>(this.ProcessAccountStatus);
            this.AddHandler<DisposeEvent>(this.ProcessDispose);
            this.AddHandler<ErrorEvent>(this.ProcessError);
            // With no container, the null-conditional call yields null, so the trace text ends at
            // the closing bracket.
            this.Trace(this.Verbose, "R5126-01: created on [" + collections + "]" + container?.ToRootedPath());
        }

        protected bool Verbose
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(WalletManager));
            }
        }

        protected override bool ShowEvents
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(WalletManagerEventsTraceFlag));
            }
        }

        protected int ID { get; }

        public override string ToString()
        {
            return this.GetType().Name + "(" + this.ID.ToString() + ")";
        }

        /// <summary>
        /// Check and CheckArgument both throw ArgumentException. They differ only in their default
        /// message.
        /// </summary>
        void Check(bool condition, string message = null)
        {
            if (!condition)
                throw new ArgumentException(message ?? "E4595-05: wallet manager check.");
        }

        void CheckArgument(bool condition, string message = null)
        {
            if (!condition)
                throw new ArgumentException(message ?? "E4592-03: wallet manager argument.");
        }

        private ICertificateResolver ValidateCertificateResolver()
        {
            return new DORLERIACertificateResolver(this.Collections);
        }

        /// <summary>
        /// Disposal only queues DisposeEvent and ignores the disposing flag. Cleanup and base
        /// disposal happen later, when the Final state is entered.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            this.QueueEvent(new DisposeEvent());
        }

        /// <summary>
        /// The returned task follows the InitializeEvent. A failed load completes it with the load
        /// error, and a call made in Failed or Final state completes it with
        /// InvalidOperationException.
        /// </summary>
        public Task Initialize()
        {
            return this.QueueEvent(new InitializeEvent()).Task;
        }

        /// <summary>
        /// The entries are copied under the lock and converted outside it, so awaiting account
        /// tasks never holds the lock.
        /// </summary>
        public async Task<AccountInfoCollection> GetAccountInfos()
        {
            List<AccountEntry> entries;
            lock (this._accounts)
            {
                entries = this._accounts.Values.ToList();
            }
            return await this.ConvertAccountInfos(entries);
        }

        /// <summary>
        /// Returns a fixed, one-item collection describing the MibeVia scheme. It does not consult
        /// the _schemes dictionary.
        /// </summary>
        public Task<VoucherSchemeInfoCollection> GetSchemeInfos()
        {
            var collection = new VoucherSchemeInfoCollection();
            var mibevia = new VoucherSchemeInfo();
            mibevia.SchemeURI = WalletFactory.MibeViaScheme;
            mibevia.SchemeRID = Wallet.VX.MibeViaScheme.DefaultSchemeRID;
            collection.Schemes = new[] { mibevia }.ToList();
            return Task.FromResult(collection);
        }

        /// <summary>
        /// The scheme entry is created on demand, so concurrent callers for the same URI share one
        /// acquisition task.
        /// </summary>
        public async Task<Scheme> OpenScheme(string schemeuri)
        {
            this.CheckArgument(schemeuri != null, "E4592-04: scheme-uri required.");
            return await this.GetSchemeEntry(schemeuri).Scheme;
        }

        /// <summary>
        /// Scheme lookup, unit defaulting and the unit check run on the caller before anything is
        /// queued. The parameters object is changed in place: a null VoucherUnit becomes
        /// scheme.DefaultUnit.
        /// </summary>
        public async Task<AccountInfo> OpenAccount(AccountOpenParameters parameters)
        {
            var scheme = await this.OpenScheme(parameters.SchemeURI);
            parameters.VoucherUnit = parameters.VoucherUnit ?? scheme.DefaultUnit;
            if (!scheme.IsUnitSupported(parameters.VoucherUnit))
            {
                throw new NotSupportedException("E4602-10: account unit " + parameters.VoucherUnit + " was not supported.");
            }
            var security = parameters.Security;
            if (security != null)
            {
                // The security context is registered with the certificate collection before the
                // open event is processed.
                this.Collections.Certificates.RegisterContext(security);
            }
            return await this.QueueEvent(new AccountOpenEvent(parameters)).Task;
        }

        /// <summary>
        /// Goes through the event queue, so a call made during Loading waits for the load. An
        /// unknown URI ends with FileNotFoundException from AccountStatusWork.
        /// </summary>
        public Task<AccountInfo> GetAccountStatus(string accounturi)
        {
            return this.QueueEvent(new AccountStatusEvent(accounturi)).Task;
        }

        public async Task ExportAccount(string accounturi, Stream destination)
        {
            var account = await this.GetAccount(accounturi);
            await account.Export(destination);
        }

        public async Task<AccountHistoryCollection> ReadAccountHistory(string accounturi, WalletHistoryParameters parameters)
        {
            var account = await this.GetAccount(accounturi);
            var result = await account.ReadHistory(parameters);
            // The returned history carries the account's current Info alongside the records.
            result.Info = account.Info;
            return result;
        }

        /// <summary>
        /// Looks the entry up directly and throws FileNotFoundException when it is missing, like
        /// GetAccount but with its own message.
        /// </summary>
        public async Task<WalletCaptureResult> WriteHistory(string accounturi, WalletElement argument)
        {
            var account = this.LookupAccountEntry(accounturi);
            if(account == null)
                throw new FileNotFoundException("E4603-18: account not found.");
            return await (await account.Account).WriteHistory(argument);
        }

        public async Task<AccountHistoryRecord> ReadBlock(string accounturi, string blockkey)
        {
            return await (await this.GetAccount(accounturi)).ReadBlock(blockkey);
        }

        public async Task<TransferInquiryResult> InquireCoin(string accounturi, string coin)
        {
            return await (await this.GetAccount(accounturi)).InquireTransfer(new TransferInquiryRequest { Coin = coin });
        }

        /// <summary>
        /// Works in two phases. SelectScheme decodes the argument with a scheme that can receive
        /// it, then SelectAccount fills in the candidate accounts. The first phase throws
        /// AggregateException when no scheme can receive it.
        /// </summary>
        public async Task<ReceiveStatus> TryDecodeReceive(object argument)
        {
            var result = new ReceiveStatus();
            await this.SelectScheme(result, argument);
            await this.SelectAccount(result);
            return result;
        }

        /// <summary>
        /// Any failure, from validation to the transfer itself, is pruned, logged as a warning and
        /// rethrown with its stack trace preserved.
        /// </summary>
        public async Task<TransferResult> Transfer(string accounturi, TransferParameters tparam)
        {
            try
            {
                this.CheckArgument(VoucherAmountOperations.Validate(tparam.Amount), "E4602-11: amount specification required.");
                var account = await this.GetAccount(accounturi);
                // The amount's unit must equal the account's VoucherUnit exactly.
                this.CheckArgument(tparam.Amount.Unit == account.VoucherUnit, "E4602-14: amount unit mismatch.");
                this.Trace(this.Verbose, "M4593-07: account " + account.URI.Quote() + " transfer ...", ObjectDebugFormatter.ToDebugString(tparam));
                return await account.Transfer(tparam);
            }
            catch (Exception error)
            {
                error = error.PruneToSignificant();
                this.Warning(true, "M5126-19: wallet transfer error [" + error.GetType().Name + "]:", error);
                throw error.PreserveStackTrace();
            }
        }

        public async Task<ReceiveResult> Receive(string accounturi, string transferstring)
        {
            var rparam = new ReceiveParameters();
            // The transfer string becomes bytes with ASCII encoding, so any non-ASCII character
            // becomes '?'.
            rparam.TransferMessage = Encoding.ASCII.GetBytes(transferstring);
            return await (await this.GetAccount(accounturi)).Receive(rparam);
        }

        /// <summary>
        /// The URI "testscheme.local" yields an in-process TestScheme, and every other URI goes to
        /// SchemeResolver. Each scheme gets a back reference to this wallet before it is returned.
        /// </summary>
        async Task<Scheme> AcquireScheme(string schemeuri)
        {
            Scheme scheme;
            if (schemeuri == "testscheme.local")
            {
                scheme = new Wallet.Test.TestScheme();
            }
            else
            {
                scheme = await SchemeResolver.GetScheme(schemeuri);
            }
            scheme.Wallet = this;
            return scheme;
        }

        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);
            if (snew is Loading)
            {
                // Seeds entries for the well-known schemes, so SelectScheme has candidates even
                // before any account has opened a scheme.
                this.InitializeSchemes();
                // LoadContainer is async void. Its outcome reaches the state machine only through
                // the LoadCompletedEvent or ErrorEvent it queues.
                Task.Factory.StartNew(this.LoadContainer);
            }
            else if (snew is Ready)
            {
                // The acquirer lives only while the wallet is Ready. OnExitState disposes it.
                this._notificationacquirer = new WalletNotificationAcquirer(this);
                // Each parked event is queued again. The state is now Ready, so its handler
                // processes it normally instead of parking it.
                this._infowaiters.Requeue(e =>  this.QueueEvent(e));
            }
            else
            {
                var failed = snew as Failed;
                if (failed != null)
                {
                    // Parked waiters complete with the exception that ended loading.
                    this._infowaiters.Complete(failed.Error, null);
                }
                else if (snew is Final)
                {
                    // Entries are closed and waiters released before the base disposal runs.
                    this.Cleanup();
                    base.Dispose(true);
                }
            }
        }

        protected override void OnExitState(StateBase sold)
        {
            base.OnExitState(sold);
            if (sold is Ready)
            {
                this._notificationacquirer?.Dispose();
            }
        }

        /// <summary>
        /// The entries are snapshotted and the map cleared under the lock, then closed outside it.
        /// Any remaining waiters receive ObjectDisposedException.
        /// </summary>
        private void Cleanup()
        {
            this.Trace(this.Verbose, "M4604-07: wallet cleanup ...");
            AccountEntry[] entries;
            lock (this._accounts)
            {
                entries = this._accounts.Values.ToArray();
                this._accounts.Clear();
            }
            foreach (var entry in entries)
            {
                entry.Close();
            }
            this._infowaiters.Complete(new ObjectDisposedException("WalletManager"), null);
        }

        /// <summary>
        /// The event completes here unless it was parked. In Initial it moves to Loading and is
        /// parked. When requeued in Ready it completes with no error. In Failed or Final it
        /// completes with InvalidOperationException.
        /// </summary>
        private void ProcessInitialize(InitializeEvent e)
        {
            bool queued = false;
            Exception error = null;
            try
            {
                this.InitializeInternal();
                if (this.State is Loading)
                {
                    // A parked event is completed later, by the Ready requeue or the Failed
                    // transition, so it is not completed here.
                    queued = this._infowaiters.Enqueue(e);
                }
                else if (!(this.State is Ready))
                {
                    throw new InvalidOperationException("E4593-27: wallet initialization failed in state [" + this.State + "].");
                }
            }
            catch (Exception fault)
            {
                error = fault;
            }
            if (!queued)
            {
                e.Complete(error);
            }
        }

        /// <summary>
        /// In any state other than Loading, for example after disposal during the load, the event
        /// is reported as unhandled.
        /// </summary>
        private void ProcessLoadCompleted(LoadCompletedEvent e)
        {
            if (this.State is Loading)
            {
                this.SetState(new Ready());
            }
            else
            {
                this.ReportUnhandledEvent(e);
            }
        }

        private void ProcessAccountOpen(AccountOpenEvent e)
        {
            bool queued = false;
            Exception error = null;
            try
            {
                this.InitializeInternal();
                if (this.State is Ready)
                {
                    // AccountOpen returns at its first await and completes the event itself later,
                    // so queued stops it from being completed here.
                    this.AccountOpen(e);
                    queued = true;
                }
                else if (this.State is Loading)
                {
                    queued = this._infowaiters.Enqueue(e);
                }
                else
                {
                    throw new InvalidOperationException("E4590-05: account open fails in state [" + this.State + "].");
                }
            }
            catch (Exception fault)
            {
                error = fault;
            }
            if (!queued)
            {
                e.Complete(error);
            }
        }

        private void ProcessAccountStatus(AccountStatusEvent e)
        {
            bool queued = false;
            Exception error = null;
            try
            {
                this.InitializeInternal();
                if (this.State is Loading)
                {
                    queued = this._infowaiters.Enqueue(e);
                }
                else if (this.State is Ready)
                {
                    // The status lookup runs on the thread pool because it awaits the account
                    // task. AccountStatusWork completes the event.
                    Task.Factory.StartNew(() => this.AccountStatusWork(e));
                    queued = true;
                }
                else
                {
                    throw new InvalidOperationException("E5124-19: account info unavailable in state [" + this.State + "].");
                }
            }
            catch (Exception fault)
            {
                error = fault;
            }
            if (!queued)
            {
                e.Complete(error);
            }
        }

        private void ProcessDispose(DisposeEvent e)
        {
            if (this.State is Final)
            {
                // A second dispose, arriving after Final was reached, is only reported.
                this.ReportUnhandledEvent(e);
            }
            else
            {
                this.SetState(new Final());
            }
        }

        private void ProcessError(ErrorEvent e)
        {
            if (this.State is Failed)
            {
                // Only the first error changes the state. Later errors are reported.
                this.ReportUnhandledEvent(e);
            }
            else
            {
                this.SetState(new Failed(e.Error));
            }
        }

        private async Task<string> GetAccountIdentifier(AccountOpenParameters p)
        {
            var scheme = await this.OpenScheme(p.SchemeURI);
            return scheme.GetAccountIdentifier(p);
        }

        /// <summary>
        /// Async void, so every exception is caught here and delivered through e.Complete rather
        /// than escaping.
        /// </summary>
        private async void AccountOpen(AccountOpenEvent e)
        {
            Exception error = null;
            try
            {
                e.Result = await this.AccountOpenWork(e.Parameters);
            }
            catch (Exception fault)
            {
                error = fault;
                Warning(true, "W5070-15: account open failed: " + fault.Message, fault);
            }
            e.Complete(error);
        }

        /// <summary>
        /// Finds or creates the account entry and opens the account. If the account does not exist
        /// in storage and CreateIf is set, it is established. When the entry's Account task yields
        /// null, synthetic NotExisting info built from the entry is returned.
        /// </summary>
        private async Task<AccountInfo> AccountOpenWork(AccountOpenParameters p)
        {
            var entry = await this.GetAccountEntry(p);
            this.Check(entry != null);
            var account = await entry.Account;
            if (account != null)
            {
                await account.Open();
                if (account.Disposition == AccountDisposition.NotExisting && p.CreateIf)
                {
                    await account.Establish();
                }
                return account.Info;
            }
            else
            {
                return new AccountInfo { AccountURI = entry.AccountURI, SchemeURI = entry.Scheme.SchemeURI, SchemeHeaderRID = entry.Scheme.HeaderRID, Disposition = AccountDisposition.NotExisting };
            }
        }

        /// <summary>
        /// Reads the stored account files and builds open parameters for each one. Files whose
        /// parameters fail are dropped, opening starts for the rest, and then LoadCompletedEvent is
        /// queued. A failure here queues ErrorEvent instead, which moves the wallet to Failed.
        /// </summary>
        private async void LoadContainer()
        {
            try
            {
                var infos = await this.Store.ReadAccountFiles();
                // OfType drops the null results that GetAccountOpenParameters returns for unusable
                // files.
                var ps = (await Task.WhenAll(from i in infos select this.GetAccountOpenParameters(i))).OfType<AccountOpenParameters>();
                this.Trace(this.Verbose, "Q5124-16: found account infos:", ObjectDebugFormatter.ToDebugString(infos), (from p in ps select p.AccountURI).ToSeparatorList());
                // LoadCompletedEvent is queued without waiting for these openings. Later callers
                // await each entry's Account task.
                Task.WhenAll(from p in ps select this.AccountOpenWork(p));
                this.QueueEvent(new LoadCompletedEvent());
            }
            catch (Exception error)
            {
                this.QueueEvent(new ErrorEvent(error));
            }
        }

        /// <summary>
        /// Returns null instead of throwing when a file has no parameters or its owner cannot be
        /// resolved. Every error is logged as a warning, so one bad file does not stop the load.
        /// </summary>
        private async Task<AccountOpenParameters> GetAccountOpenParameters(AccountFileInfo info)
        {
            AccountOpenParameters result = null;
            try
            {
                var wap = info.Parameters;
                if (wap != null)
                {
                    var scheme = await this.OpenScheme(wap.Scheme);
                    var ownerlookupresult = await this.CertificateResolver.Lookup(wap.Owner);
                    if(ownerlookupresult != null && ownerlookupresult.Security != null)
                    {
                        result = new AccountOpenParameters();
                        result.SchemeURI = wap.Scheme;
                        result.AccountLabel = wap.Label;
                        result.Security = ownerlookupresult.Security;
                        result.FilePath = info.FilePath;
                        // A unit stored in the file wins. Otherwise the scheme's default unit is
                        // used.
                        result.VoucherUnit = wap.Unit ?? scheme.DefaultUnit;
                        // The scheme derives the account URI from the completed parameters, so it
                        // is set last.
                        result.AccountURI = (await this.GetAccountIdentifier(result));
                    }
                    else
                    {
                        // The local catch handles this exception, so the file is skipped with a
                        // warning.
                        throw new ApplicationException("W5124-17: wallet account owner " + wap.Owner.Quote() + " unresolved.");
                    }
                }
            }
            catch (Exception error)
            {
                Warning(true, "W5124-18: wallet open parameters invalid:", error);
            }
            return result;
        }

        /// <summary>
        /// All entries are converted concurrently. Task.WhenAll keeps the results in the same order
        /// as the entries.
        /// </summary>
        async Task<AccountInfoCollection> ConvertAccountInfos(IEnumerable<AccountEntry> entries)
        {
            var result = new AccountInfoCollection();
            result.Infos = (await Task.WhenAll(entries.Select(this.ConvertToInfo))).ToList();
            return result;
        }

        /// <summary>
        /// One account's failure does not fail the list. Its info is replaced by a Failed record
        /// that carries the error message.
        /// </summary>
        async Task<AccountInfo> ConvertToInfo(AccountEntry entry)
        {
            AccountInfo info;
            try
            {
                info = (await entry.Account).Info;
            }
            catch (Exception error)
            {
                this.Warning(true, "W5070-16: account " + entry.AccountURI.Quote() + " unavailable: " + error.Message, error);
                info = new AccountInfo();
                info.Disposition = AccountDisposition.Failed;
                // The resource id is built from the disposition name, giving
                // "{CHAT.R.AccountDisposition.Failed}" here.
                info.DispositionRID = "{CHAT.R.AccountDisposition." + info.Disposition + "}";
                info.SchemeURI = entry.Scheme.SchemeURI;
                info.SchemeHeaderRID = entry.Scheme.HeaderRID;
                info.AccountLabel = entry.AccountLabel;
                info.AccountURI = entry.AccountURI;
                info.ErrorMessage = error.Message;
            }
            return info;
        }

        void InitializeSchemes()
        {
            foreach (var uri in WalletFactory.WellKnownSchemes)
            {
                GetSchemeEntry(uri);
            }
        }

        /// <summary>
        /// Returns the existing entry or, when createif is true, adds a new one. With createif
        /// false and an unknown URI, TryGetValue leaves entry null and null is returned. The
        /// non-short-circuit &amp; still runs TryGetValue in every case.
        /// </summary>
        SchemeEntry GetSchemeEntry(string schemeuri, bool createif = true)
        {
            SchemeEntry entry;
            lock (this._schemes)
            {
                if (!this._schemes.TryGetValue(schemeuri, out entry) & createif)
                {
                    entry = new SchemeEntry(this, schemeuri);
                    this._schemes.Add(schemeuri, entry);
                    this.Trace(this.Verbose, "M5095-03: scheme " + schemeuri.Quote() + " was added.");
                }
            }
            return entry;
        }

        /// <summary>
        /// Returns null when the URI is absent. The lookup ignores letter case.
        /// </summary>
        AccountEntry LookupAccountEntry(string accounturi)
        {
            AccountEntry entry;
            lock (this._accounts)
            {
                this._accounts.TryGetValue(accounturi, out entry);
            }
            return entry;
        }

        /// <summary>
        /// The scheme computes the account URI from the parameters, so equal parameters reach the
        /// same entry.
        /// </summary>
        async Task<AccountEntry> GetAccountEntry(AccountOpenParameters p)
        {
            var scheme = await this.OpenScheme(p.SchemeURI);
            var accounturi = scheme.GetAccountIdentifier(p);
            return (this.AccountEntryOpenOrCreate(scheme, accounturi, p, createif: p.CreateIf))
                ?? throw new ApplicationException("E5126-03: account not found.");
        }

        /// <summary>
        /// A missing FilePath is derived from the URI and written back into p. If an entry already
        /// exists for the URI, that entry is returned and the new parameters are not applied to it.
        /// </summary>
        AccountEntry AccountEntryOpenOrCreate(Scheme scheme, string accounturi, AccountOpenParameters p, bool createif = false)
        {
            if (p.FilePath == null)
            {
                p.FilePath = this.DeriveAccountFilePath(accounturi);
            }
            var accessor = this.CreateAccountBookFileAccessor(p.FilePath);
            AccountEntry entry = null;
            lock (this._accounts)
            {
                if (!this._accounts.TryGetValue(accounturi, out entry))
                {
                    entry = new AccountEntry(this, scheme, accounturi, p, accessor);
                    this._accounts.Add(accounturi, entry);
                    this.Trace(this.Verbose, "M4590-19: account entry " + accounturi.To20String() + " created.");
                }
            }
            return entry;
        }

        /// <summary>
        /// Throws FileNotFoundException for an unknown URI unless nothrow is set, in which case it
        /// returns null.
        /// </summary>
        private async Task<Account> GetAccount(string accounturi, bool nothrow = false)
        {
            AccountEntry entry;
            if ((entry = this.LookupAccountEntry(accounturi)) == null)
            {
                if (!nothrow)
                {
                    throw new FileNotFoundException("E4594-15: account not found.");
                }
                return null;
            }
            return await entry.Account;
        }

        /// <summary>
        /// Runs on the thread pool. It completes the event with the account's Info, or with
        /// FileNotFoundException when the URI has no entry.
        /// </summary>
        async void AccountStatusWork(AccountStatusEvent e)
        {
            Exception error = null;
            string accounturi = e.Parameters;
            try
            {
                var entry = this.LookupAccountEntry(accounturi);
                if (entry != null)
                {
                    e.Result = (await entry.Account).Info;
                }
                else
                {
                    throw new FileNotFoundException("E4593-30: account " + accounturi.Quote() + " was not found.");
                }
            }
            catch (Exception fault)
            {
                error = fault;
            }
            e.Complete(error);
        }

        /// <summary>
        /// The name is the SHA-256 of the URI, formatted by To20String, plus ".adf", rooted under
        /// the store's container path. The same URI therefore always maps to the same file.
        /// </summary>
        string DeriveAccountFilePath(string accounturi)
        {
            string name = accounturi.ToSHA256().To20String() + ".adf";
            name = this.Store.ContainerPath.Append(name).ToRootedPath();
            return name;
        }

        IFileAccessor CreateAccountBookFileAccessor(string filepath)
        {
            // The file is opened with OpenOrCreate and read-write access under the
            // MasterRepository lock domain.
            return new SynchronizedFileAccessor(this.Collections, filepath, DORLERIA.Collections.Data.LockDomain.MasterRepository, FileMode.OpenOrCreate, FileAccess.ReadWrite, true);
        }

        /// <summary>
        /// Requires the DecodeResult set by SelectScheme. Every account task is awaited, so one
        /// faulted account fails the whole call. AccountURI is set only when exactly one account
        /// matches; with zero or several it is left unset.
        /// </summary>
        async Task SelectAccount(ReceiveStatus result)
        {
            this.CheckArgument(result.DecodeResult != null);
            Account[] accounts;
            AccountEntry[] entries;
            lock (this._accounts)
            {
                entries = this._accounts.Values.ToArray();
            }
            accounts = await Task.WhenAll(from e in entries select e.Account);
            result.Accounts = (from a in accounts where this.MatchAccount(a, result) select a.Info).ToList();
            if (1 == result.Accounts.Count)
            {
                result.AccountURI = result.Accounts.First().AccountURI;
            }
        }

        bool MatchAccount(Account account, ReceiveStatus result)
        {
            var decoderesult = result.DecodeResult;
            var matched = account.Info.SchemeURI == decoderesult.SchemeURI;
            // The unit is compared only when a transaction amount was decoded. With no amount,
            // every account on the decoded scheme matches.
            matched &= decoderesult.TransactionAmount != null ? account.Info.VoucherKind == decoderesult.TransactionAmount.Unit : true;
            return matched;
        }

        /// <summary>
        /// Every known scheme tries to decode concurrently. The first capable result, in snapshot
        /// order, wins. If none can receive, an AggregateException carries each scheme's recorded
        /// error, and OfType drops the schemes that reported none.
        /// </summary>
        async Task SelectScheme(ReceiveStatus result, object transfer)
        {
            SchemeEntry[] entries;
            lock (this._schemes)
            {
                entries = this._schemes.Values.ToArray();
            }
            if (entries.Length == 0)
            {
                throw new ApplicationException("E5095-02: schemes unavailable.");
            }
            var decoderesults = await Task.WhenAll(from e in entries select this.TryDecode(e, transfer));
            var decoderesult = (from e in decoderesults where e.CanReceive select e).FirstOrDefault();
            if (decoderesult != null)
            {
                result.DecodeResult = decoderesult;
                result.TransactionAmount = decoderesult.TransactionAmount;
                result.ReferenceText = decoderesult.ReferenceText;
            }
            else
            {
                throw new AggregateException("E4595-03: no scheme was capable of processing the specified transfer-message.", decoderesults.Select(e => e.Error).OfType<Exception>());
            }
        }

        async Task<ReceiveDecodeResult> TryDecode(SchemeEntry entry, object transfer)
        {
            // A scheme whose acquisition fails counts as one that cannot decode, so an unreachable
            // scheme does not fail the whole selection.
            ReceiveDecodeResult result;
            try
            {
                var scheme = await entry.Scheme;
                result = await scheme.TryDecodeReceive(transfer);
            }
            catch (Exception error)
            {
                // Pruned before logging and storage, so the recorded error is the significant one
                // rather than its wrappers.
                error = error.PruneToSignificant();
                this.Warning(true, "M5089-15: VX scheme " + entry.SchemeURI.Quote() + " failed to decode transfer: " + error.Message, error);
                result = new ReceiveDecodeResult();
                result.Error = error;
            }
            return result;
        }

        /// <summary>
        /// Only the Initial state moves to Loading. Every other state is left unchanged.
        /// </summary>
        private void InitializeInternal()
        {
            if (this.State is Initial)
            {
                this.SetState(new Loading());
            }
        }

        /// <summary>
        /// The common form of the handler pattern. In Ready the handler runs and the event is then
        /// completed here with no error, so the handler must finish its work synchronously. During
        /// Loading the event is parked instead.
        /// </summary>
        void Dispatch<E>(E e, Action<E> handler) where E : WaitableEvent
        {
            bool queued = false;
            Exception error = null;
            try
            {
                this.InitializeInternal();
                if (this.State is Ready)
                {
                    handler(e);
                }
                else if (this.State is Loading)
                {
                    queued = this._infowaiters.Enqueue(e);
                }
                else
                {
                    throw new InvalidOperationException("E4564-04: wallet unavailable [" + this.State + "].");
                }
            }
            catch (Exception fault)
            {
                error = fault;
            }
            if (!queued)
            {
                e.Complete(error);
            }
        }

        #region Fields

        /// <summary>
        /// Created on entering Ready and disposed on leaving it. It is null before the wallet first
        /// reaches Ready.
        /// </summary>
        private WalletNotificationAcquirer _notificationacquirer;

        #endregion Fields
    }
}
