using Common;
using Common.Stateful;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

using MIBEVIA.Converters;
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Coins;
using MIBEVIA.Diagnostics;
using MIBEVIA.Exceptions;
using MIBEVIA.Messages;
using MIBEVIA.Security;

namespace MIBEVIA.Services.Abstract;

/// <summary>
/// Base class for <see cref="IVoucherAccount"/> implementations.
/// </summary>
public abstract class AccountBase
    :   StatefulObject
    ,   IVoucherAccount
{
    #region inner types

    /// <summary>
    /// Intermediate state used during account opening or initialization.
    /// </summary>
    protected abstract class TransientState
        :   StateBase
    {
        /// <summary/>
        protected TransientState()
        { }
    }

    /// <summary>
    /// Intermediate state used during account opening or initialization.
    /// </summary>
    protected class Loading
        :   TransientState
    { }

    /// <summary>
    /// Intermediate state used during account opening or initialization.
    /// </summary>
    protected class Creating
        :   TransientState
    { }

    /// <summary>
    /// Final operating state of the account.
    /// </summary>
    protected class Ready
        :   StateBase
    { }

    /// <summary>
    /// Intermediate state used during a transfer operation,
    /// e.g. after a request or while processing a response.
    /// </summary>
    protected class TransferInProgress
        :   TransientState
    { }

    /// <summary>
    /// Intermediate state used during a receive operation,
    /// e.g. after a request or while processing the response.
    /// </summary>
    protected class ReceiveInProgress
        :   TransientState
    { }

    /// <summary>
    /// Intermediate state used during data storage.
    /// </summary>
    protected class Writing
        :   TransientState
    { }

    /// <summary>
    /// Error state used when a term-ending error has occured.
    /// </summary>
    protected class Failed
        :   StateBase
    {
        /// <summary>
        /// The error that caused the failure.
        /// </summary>
        public Exception Error
        {
            get;
        }

        /// <summary/>
        public Failed (Exception error)
        {
            Error = error;
        }
    }

    /// <summary>
    /// Event to open the account instance.
    /// </summary>
    protected class OpenEvent
        :   WaitableEventTaskBase<int>
    { }

    /// <summary>
    /// Event to signal completion of a load operation.
    /// </summary>
    protected class LoadCompleteEvent
        :   EventBase
    { }

    /// <summary>
    /// Event to signal completion of a create operation.
    /// </summary>
    protected class CreateCompleteEvent
        :   EventBase;

    /// <summary>
    /// Event to request account manifest items.
    /// </summary>
    protected class GetManifestItemsEvent
        :   WaitableEventTaskBase<ManifestItem[]>
    { }

    /// <summary>
    /// Event to submit a transfer request.
    /// </summary>
    protected class TransferEvent
        :   WaitableEventTaskBase<TransferMessage>
    {
        /// <summary/>
        public Amount[] Amount
        {
            get;
        }

        /// <summary/>
        public ReferenceElement[] References
        {
            get;
        }

        /// <summary/>
        public TransferEvent (Amount[] amount, ReferenceElement[] references = null)
        {
            Amount = amount;
            References = references;
        }
    }

    /// <summary>
    /// Event to complete a transfer/receive transaction.
    /// </summary>
    protected class TransactionCompleteEvent
        :   EventBase
    {
        /// <summary/>
        public WaitableEvent Trigger
        {
            get;
        }

        /// <summary/>
        public Exception Error
        {
            get;
        }

        /// <summary/>
        public TransactionCompleteEvent (WaitableEvent trigger, Exception error)
        {
            Trigger = trigger;
            Error = error;
        }
    }

    /// <summary>
    /// Event to submit a receive request.
    /// </summary>
    protected class ReceiveEvent
        :   WaitableEventTaskBase<TransferMessage>
    {
        /// <summary/>
        public TransferMessage Message
        {
            get;
        }

        /// <summary>
        /// Flag to decode the message but not take any further actions.
        /// </summary>
        public bool DecodeOnly
        {
            get;
        }

        /// <summary/>
        public ReceiveEvent (TransferMessage message, bool decodeonly)
        {
            Message = message;
            DecodeOnly = decodeonly;
        }
    }

    /// <summary>
    /// Event to process a transfer coin inquiry.
    /// </summary>
    protected class InquiryEvent
        :   WaitableEventTaskBase<byte[],CoinInfo>
    {
        /// <summary/>
        public byte[] Coin => Parameters;

        /// <summary/>
        public InquiryEvent (byte[] parameters)
            : base (parameters)
        { }
    }

    /// <summary>
    /// Event to signal completion of a write operation.
    /// </summary>
    protected class WriteCompleteEvent
        : EventBase
    { }

    /// <summary>
    /// Event to report an error.
    /// </summary>
    protected class ErrorEvent
        : EventBase
    {
        /// <summary>
        /// The error.
        /// </summary>
        public readonly Exception Error;

        /// <summary/>
        public ErrorEvent (Exception error)
        {
            Error = error;
        }
    }

    #endregion

    #region class

    /// <summary>
    /// Cached empty signature array.
    /// </summary>
    protected static readonly Signature[] NoSignatures = [];

    private string _label;
    private ICredential _credential;
    private ManifestItem[] _givenmanifestitems;

    private readonly Lazy<byte[]> _accountselector;
    private readonly WaitableEventQueue<WaitableEvent> _openwaiters;
    private readonly WaitableEventQueue<WaitableEvent> _readywaiters;
    private readonly Lazy<CredentialData> _credentialdata;
    private readonly Lazy<byte[]> _accountidentifier;

    /// <summary>
    /// Loads the account content from storage.
    /// </summary>
    protected abstract void LoadOverride ();

    /// <summary>
    /// Writes the given blocks to storage.
    /// </summary>
    protected abstract void WriteOverride (IEnumerable<Block> blocks);

    /// <summary>
    /// Authentication scheme service.
    /// </summary>
    protected ISchemeService SchemeService
    {
        get;
    }

    /// <summary>
    /// Account label.
    /// May only be set before account is used/opened.
    /// Account selector (aka account number) is the SHA-256 hash of label.
    /// </summary>
    public string Label
    {
        get => _label;
        set => SetLabel (value);
    }

    /// <summary>
    /// JSON friendly plain string value of current state.
    /// Used for diagnostics and debugging.
    /// </summary>
    public string DebugState => State.ToString ();

    /// <inheritdoc cref="IVoucherAccount.AccountIdentifier"/>
    public byte[] AccountIdentifier => _accountidentifier.Value;

    /// <summary>
    /// Account selector, the SHA-256 hash of the label.
    /// </summary>
    public byte[] AccountSelector => _accountselector.Value;

    /// <summary>
    /// Canonical descriptor of the associated account public key.
    /// </summary>
    protected CredentialData AccountPublicKey => _credentialdata.Value;

    /// <inheritdoc cref="IVoucherAccount.ManifestItems"/>
    public IEnumerable<ManifestItem> ManifestItems
    {
        get => GetManifestItems ();
        set => SetManifestItems (value);
    }

    /// <summary>
    /// Associated authentication scheme.
    /// </summary>
    protected ISchemeManager Scheme => SchemeService.Scheme;

    /// <inheritdoc cref="IVoucherAccount.Balance"/>
    public IEnumerable<Amount> Balance => Book.GetBalance ();

    /// <summary>
    /// Internal implementation of <see cref="IVoucherAccount"/> logic.
    /// </summary>
    protected AccountBook Book
    {
        get;
    }

    /// <summary>
    /// Account credential.
    /// </summary>
    public ICredential Credential
    {
        get => _credential;
        set => SetCredential (value);
    }

    /// <inheritdoc cref="IVoucherAccount.SchemeURI"/>
    public string SchemeURI
        => SchemeService.Scheme.SchemeURI;

    /// <inheritdoc cref="IVoucherAccount.Sequence"/>
    public long Sequence
        => Book.LastSequence;

    /// <summary>
    /// Construct and initialize.
    /// </summary>
    public AccountBase (ISchemeService scheme)
    {
        SchemeService = scheme ?? throw new ArgumentNullException (nameof (scheme));
        Book = new AccountBook ();
        _openwaiters = new WaitableEventQueue<WaitableEvent> ();
        _readywaiters = new WaitableEventQueue<WaitableEvent> ();

        // Computed on first access only; later credential changes in Initial are not reflected
        // once this value exists.
        _credentialdata = new Lazy<CredentialData> (()
            => SecurityConverter.GetCredentialData (Credential));

        // Depends on the scheme URI, the credential key identifier and the selector; it throws
        // when the label is empty.
        _accountidentifier = new Lazy<byte[]> (() => ValidateAccountIdentifier ());

        _accountselector = new Lazy<byte[]> (() => ValidateAccountSelector ());

        AddHandler<OpenEvent> (ProcessOpen);
        AddHandler<LoadCompleteEvent> (ProcessLoadComplete);
        AddHandler<CreateCompleteEvent> (ProcessCreateComplete);
        AddHandler<GetManifestItemsEvent> (ProcessManifestItems);
        AddHandler<TransferEvent> (ProcessTransfer);
        AddHandler<ReceiveEvent> (ProcessReceive);
        AddHandler<InquiryEvent> (ProcessInquiry);
        AddHandler<TransactionCompleteEvent> (ProcessTransactionComplete);
        AddHandler<WriteCompleteEvent> (ProcessWriteComplete);
        AddHandler<ErrorEvent> (ProcessError);
    }

    /// <summary>
    /// Invariant failure handler for internal processing.
    /// </summary>
    protected void Check ([DoesNotReturnIf (false)]bool condition, string message = null)
    {
        // DoesNotReturnIf(false) lets nullable analysis assume the condition holds after this
        // call.
        if(!condition)
        {
            throw new AccountValidationException (message ?? "E4568-11: account CHECK failed.");
        }
    }

    /// <summary>
    /// Computes the account selector from the label.
    /// </summary>
    protected virtual byte[] ValidateAccountSelector ()
    {
        // Null or empty labels are rejected, since the selector is the label's hash.
        if(string.IsNullOrEmpty (Label))
        {
            throw new ArgumentException ("E5140-03: account label required.");
        }

        // Computed once through the Lazy field; SetLabel refuses changes afterwards.
        return Label.ToSHA256 ();
    }

    private byte[] ValidateAccountIdentifier ()
    {
        return AccountComputations.ComputeAccountIdentifier (SchemeURI, Credential.KeyIdentifier, AccountSelector);
    }

    #region StatefulObject overrides

    /// <summary>
    /// Controls internal <see cref="StatefulObject"/> event tracing.
    /// </summary>
    protected override bool ShowEvents
        => ClassTrace.IsTraceEnabled (typeof (VxAccountEventsTraceFlag));

    /// <summary>
    /// Controls block signature signing detail tracing.
    /// </summary>
    protected virtual bool ShowSigning
        => ClassTrace.IsTraceEnabled (typeof (VxAccountSigningTraceFlag));

    /// <summary>
    /// Controls detail trace mesages.
    /// </summary>
    protected virtual bool Verbose
        => ClassTrace.IsTraceEnabled (typeof (VxAccountVerboseTraceFlag));

    /// <summary>
    /// Apply side effects based on target state.
    /// </summary>
    protected override void OnEnterState (StatefulObject.StateBase snew)
    {
        base.OnEnterState (snew);
        // NOTE: cautionary side effects should have
        // already occurred inside StatefulObject...

        switch (snew)
        {
            // transient states first; final state requires coverage...
            case Loading _:
                // Load runs off the event loop and reports back only through LoadCompleteEvent or
                // ErrorEvent.
                Task.Factory.StartNew (LoadWork); // queue a task to load
                break;

            case Creating _:
                Task.Factory.StartNew (CreateWork); // queue a task to create
                break;

            case Ready _:
                CompleteWaiters (); // any open waiters can proceed now
                break;

            case Writing _:
                Task.Factory.StartNew (WriteWork); // queue a task to write
                break;

            // Failed and Final complete every pending waiter with an error, so no Open or manifest
            // caller stays blocked.
            case Failed failed: // don't strand any waiters...
                CompleteWaiters (failed.Error);
                break;

            case Final _:
                // assume tha disposal of business logic has cleaned up
                // any pending operations but may still have waiters that disposal did not cover...
                CompleteWaiters (new ObjectDisposedException (nameof (AccountBase)));
                break;
        }
    }

    // NOTE: completes waiters that are already waiting;
    // the completion is queued to the deferred completion worker.

    private void CompleteWaiters (Exception error = null)
    {
        // Waiters are completed on the deferred completion worker rather than inside the state
        // handler, so their continuations do not run within the handler.
        DeferredCompletionWorker.Instance.QueueWork (()
        => {
            _openwaiters.Complete (error);
            // A waiting manifest request is asked again, so it is answered in the new state.
            _readywaiters.Requeue (w => { if (error == null && w is GetManifestItemsEvent) QueueEvent (w); else w.Complete (error); });
        });
    }

    // NOTE: open request may only occur once.
    // But, open request api is available across initial, loading and ready states.
    // if account is not yet in a loading or ready state, ensure it;
    // if account is in a loading state, queue waiter to wait for it to complete;
    // if account is in a ready state, do nothing; the account is open.

    private void ProcessOpen (OpenEvent e)
    {
        var queued = false;
        Exception eo = null;

        try
        {
            if(State is Initial)
            {
                // Entering Loading starts LoadWork on a separate task. Its completion arrives as a
                // queued event, so the state is still Loading in the check just below.
                SetState (new Loading());
            }

            if(State is Loading)
            {
                // The open request is completed later, when the account enters Ready (success) or
                // Failed or Final (with the error).
                queued = _openwaiters.Enqueue (e);
            }
            else if(State is not Ready)
            {
                throw new InvalidOperationException (
                    "E4568-04: cannot open account in state [" + State?.ToString () + "].");
            }
        }
        catch(Exception x)
        {
            eo = x;
        }

        // Events not parked in a waiter queue are completed here, with an error or with none when
        // the account is already Ready.
        if(!queued)
        {
            e.Complete (eo);
        }
    }

    // NOTE: compelete internal LOAD operation;
    // account has been successfully initialized;
    // NEXT: set ready state;
    // exception: create account under certain circumstances...

    private void ProcessLoadComplete (LoadCompleteEvent e)
    {
        if(State is Loading) // always operational check...
        {
            if(Book.IsManifestAvailable) // account previously loaded...
            {
                // An account found in storage keeps its stored manifest. Items given before open
                // apply only to a newly created account.
                if(_givenmanifestitems?.Any () ?? false)
                {
                    Warning (true, "W5185-12: account exists, given manifest items were not used.");
                }

                SetState (new Ready());
            }
            else // unable to load account manifest...
            {
                // No manifest could be loaded, so the account is created and registered with the
                // minter instead.
                SetState (new Creating ()); // create the account...
            }
        }
        else ReportUnhandledEvent (e);
    }

    // NOTE: finalize account create;
    // account has been successfully created;
    // NEXT: write if needed, else set ready state.

    private void ProcessCreateComplete (CreateCompleteEvent e)
    {
        if(State is Creating) // always operational check...
        {
            if(Book.IsManifestAvailable) // account created as expected...
            {
                // The given items were used for block #0. Later reads in Ready come from that
                // block.
                _givenmanifestitems = null; // manifest has been consumed...

                if(Book.HasUnsavedBlocks) // data pending...
                {
                    SetState (new Writing()); // store data...
                }
                else SetState (new Ready()); // else finish open process...
            }
            else // expectations not met after create...
            {
                QueueEvent (new ErrorEvent (new InvalidOperationException (
                    "E4569-02: account creation did not initialize account-book.")));
            }
        }
        else ReportUnhandledEvent (e);
    }

    // NOTE: processes manifest items request;
    // may be used whenever account is available;
    // if initial, answer from given or empty manifest item enumeration,
    // may only be used after set and before session use;
    // if intermediate, enqueue for post-open closing;
    // if ready, answer from internal bookkeeping;
    // if account is in some other state, report unexpected use; completes with error.

    private void ProcessManifestItems (GetManifestItemsEvent e)
    {
        var queued = false;
        Exception eo = null;

        try
        {
            if(State is Initial)
            {
                e.Result = (_givenmanifestitems ?? Enumerable.Empty<ManifestItem> ()).ToArray ();
            }
            else if(State is TransientState)
            {
                // While opening, transacting or writing, the request waits in the ready waiters
                // until Ready, where it is asked again, or Failed.
                queued = _readywaiters.Enqueue (e);
            }
            else if(State is Ready)
            {
                // The manifest is read from the ManifestRecord in block #0.
                var mr = Book.GetBlock (0)?.Records
                    .OfType<ManifestRecord> ().FirstOrDefault ();

                if(mr != null)
                {
                    e.Result = (mr.ManifestItems ?? Enumerable.Empty<ManifestItem> ()).ToArray ();
                }
                else throw new ApplicationException (
                    "E5185-14: account manifest block unavailable.");
            }
            else throw new InvalidOperationException (
                "E5185-13: manifest items unavailable in state [" + State?.ToString () + "].");
        }
        catch(Exception x)
        {
            eo = x;
        }

        if(!queued)
        {
            e.Complete (eo);
        }
    }

    // NOTE: processes transfer request to account;
    // may only be used while account is open;
    // transition to transfer-in-progress state,
    // queue a separate task to process the transfer
    // because main object runloop must not be blocked...

    private void ProcessTransfer (TransferEvent e)
    {
        bool queued = false;
        Exception eo = null;

        try
        {
            if(State is Ready)
            {
                // NOTE: this operation is a separate state because
                // it involves two messages both block user manipulation
                // in the base ready state until it finishes...

                SetState (new TransferInProgress ());

                // NOTE: any state changes and followup events happen
                // when the work completes and queues TransactionCompleteEvent:

                Task.Factory.StartNew (()
                    => TransferWork (e).ContinueWith (t => TransferComplete (t, e)));

                // The event is now completed through TransactionCompleteEvent once the work task
                // finishes.
                queued = true;
            }
            else throw new InvalidOperationException (
                "E4569-08: transfer not allowed in state [" + State?.ToString () + "].");
        }
        catch(Exception x)
        {
            eo = x;
        }

        if(!queued)
        {
            e.Complete (eo);
        }
    }

    // NOTE: processes receive request to account;
    // may only be used while account is open;
    // transition to receive-in-progress state,
    // queue a separate task to process the receive
    // because main object runloop must not be blocked...

    private void ProcessReceive (ReceiveEvent e)
    {
        bool queued = false;
        Exception eo = null;

        try
        {
            if(State is Ready)
            {
                // NOTE: this operation is a separate state because
                // it involves two messages both block user manipulation
                // in the base ready state until it finishes...

                SetState (new ReceiveInProgress ());

                // NOTE: any state changes and followup events happen
                // when the work completes and queues TransactionCompleteEvent:

                Task.Factory.StartNew (()
                    => ReceiveWork (e).ContinueWith (t => ReceiveComplete (t, e)));

                // The event is now completed through TransactionCompleteEvent once the work task
                // finishes.
                queued = true;
            }
            else throw new InvalidOperationException (
                "E4570-07: receive not allowed in state [" + State?.ToString () + "].");
        }
        catch(Exception x)
        {
            eo = x;
        }

        if(!queued)
        {
            e.Complete (eo);
        }
    }

    // NOTE: processes inquiry request for coin;
    // may only be used while account is open;
    // the account stays in ready state; the inquiry work runs asynchronously
    // and completes the event itself...

    private void ProcessInquiry (InquiryEvent e)
    {
        var complete = false;
        Exception eo = null;

        try
        {
            if(State is Ready)
            {
                // InquiryWork is async void, so it returns at its first await and completes the
                // event itself. Setting complete keeps this handler from completing the event
                // early, and the account stays Ready throughout.
                InquiryWork (e);
                complete = true;
            }
            else throw new InvalidOperationException (
                "E5070-25: inquiry not allowed in state [" + State?.ToString () + "].");
        }
        catch(Exception x)
        {
            eo = x;
        }

        if(!complete)
        {
            e.Complete (eo);
        }
    }

    // NOTE: transfer/receive transaction must occur synchronously,
    // because it consists of at least two network operations;
    // e.trigger is the API event with its own completion source;
    // e.result is the API result that was equeued with trigger;
    // e.error is set if there is a transaction error;
    // decide where to go from here:

    private void ProcessTransactionComplete (TransactionCompleteEvent e)
    {
        if(e.Error != null)
        {
            e.Trigger.Complete (e.Error); // report failed transaction...
        }
        else _readywaiters.Enqueue (e.Trigger); // else complete it when ready...
        
        // NOTE: account state must have been "*InProgress" because
        // it was set when the transfer api issued the work event...

        if(State is TransferInProgress
        || State is ReceiveInProgress)
        {
            if(Book.HasUnsavedBlocks) // data pending...
            {
                SetState (new Writing()); // store data...
            }
            else SetState (new Ready()); // else finish open process...
        }
        else ReportUnhandledEvent (e); // internal bug alert...
    }

    // NOTE: finalize Writing state;
    // account content successfully transferred to persistence;
    // NEXT: set Ready state.

    private void ProcessWriteComplete (WriteCompleteEvent e)
    {
        if(State is Writing) // always operational check...
        {
            SetState (new Ready()); // return to open and ready...
        }
        else ReportUnhandledEvent (e);
    }

    // NOTE: some error has occurred within the account;
    // place the account in a failed state;
    // this cannot be undone.

    private void ProcessError (ErrorEvent e)
    {
        // Failed is terminal: no handler leaves it, and later errors are reported only as
        // unhandled.
        if(State is Failed || State is Final) // already failed or shutting down...
        {
            ReportUnhandledEvent (e); // excess error notifications or race...
            return;
        }

        // The pruned error is stored in Failed and used to complete every pending open and ready
        // waiter.
        var error = e.Error.PruneToSignificant ();

        Warning (true, "W4568-05: account processing error: " + error.Message, error);

        SetState (new Failed (error));
    }
    #endregion

    /// <inheritdoc cref="IVoucherAccount.Open"/>
    public Task Open ()
    {
        return QueueEvent (new OpenEvent ()).Task;
    }

    /// <inheritdoc cref="IVoucherAccount.GetBlocks(Func{IBlockInfo,bool})"/>
    public IEnumerable<IBlockInfo> GetBlocks (Func<IBlockInfo, bool> filter = null)
    {
        return Book.GetBlocks (filter);
    }

    /// <inheritdoc cref="IVoucherAccount.Receive(TransferMessage,bool)"/>
    public Task<TransferMessage> Receive (TransferMessage message, bool decodeonly = false)
    {
        return QueueEvent (new ReceiveEvent (message, decodeonly)).Task;
    }

    /// <inheritdoc cref="IVoucherAccount.Transfer(Amount[])"/>
    public Task<TransferMessage> Transfer (params Amount[] amount)
    {
        return QueueEvent (new TransferEvent (amount)).Task;
    }

    /// <inheritdoc cref="IVoucherAccount.Transfer(IEnumerable{ReferenceElement}, IEnumerable{Amount})"/>
    public Task<TransferMessage> Transfer (
        IEnumerable<ReferenceElement> references,
        IEnumerable<Amount> amount)
    {
        // A null amount throws at the call site before anything is queued; null references are
        // allowed and stay null in the record.
        return QueueEvent (new TransferEvent (
            amount?.ToArray () ?? throw new ArgumentNullException (nameof (amount)),
                references?.ToArray ())).Task;
    }

    /// <inheritdoc cref="IVoucherScheme.InquireCoin(byte[])"/>
    public Task<CoinInfo> InquireCoin (byte[] coin)
    {
        return QueueEvent (new InquiryEvent (coin)).Task;
    }

    // NOTE: actual account to storage load task;
    // never, never throws.

    private void LoadWork ()
    {
        try
        {
            LoadOverride ();

            // account has been successfully initialized...
            QueueEvent (new LoadCompleteEvent ());
        }
        catch(Exception e)
        {
            // A load failure is wrapped so the Failed state and the open waiters see it as a
            // loading error.
            e = new AccountLoadingException ("E5084-10: MIBEVIA account loading failed.", e);

            QueueEvent (new ErrorEvent (e));
        }
    }

    // NOTE: actual account-to-storage write task;
    // never, never throws.

    private void WriteWork ()
    {
        try
        {
            // Only unpersisted blocks are written. SetPersisted runs only after WriteOverride
            // returns, so a failed write leaves them unsaved and the account goes to Failed.
            var pending = Book.GetBlocks (b => !b.IsPersisted);

            if(0 < pending.Count) // pending writes only...
            {
                WriteOverride (pending.Select (e => e.Block));
                Book.SetPersisted (pending);
            }

            // NOTE: account content has been transferred...
            QueueEvent (new WriteCompleteEvent ());
        }
        catch (Exception e)
        {
            QueueEvent (new ErrorEvent (e));
        }
    }

    // NOTE: read block content and validate input blocks signatures;
    // use the method before all other operations;
    // implicitly throws on failed validation.

    protected async Task LoadBlocks (params Block[] blocks)
    {
        foreach (var block in blocks)
        {
            // Each block is validated against the balance accumulated from the blocks added before
            // it. Adding in array order matters, and a failing block stops the loop with the
            // earlier ones already in the book.
            await ValidateBlockSignatures (block); // will throw on failure...

            // Blocks added while creating or transacting are marked unsaved. That drives
            // HasUnsavedBlocks and hence the Writing state. Blocks read during Loading come from
            // storage and are marked persisted, so they are not written again.
            if(State is Creating
            || State is TransferInProgress
            || State is ReceiveInProgress) // prepared state...
            {
                Book.AddBlock (block, false); // add as prepared...
            }
            else if(State is Loading) // initial reload or open...
            {
                Book.AddBlock (block, true); // add as persisted...
            }
            else throw new InvalidOperationException (
                "E4569-10: cannot add block in state [" + State?.ToString () + "].");
        }
    }

    // NOTE: prefer local copy of public key credential data if not yet known,
    // if available, even if the account is in opening state.

    protected async Task<ICredential> CredentialLookup (CredentialData argument)
    {
        // During opening the account's own key signs block #0, so this check avoids a scheme
        // lookup for it.
        if(SecurityConverter.Match (Credential, argument))
        {
            return Credential; // prefer local copy to avoid some overhead...
        }
        else return await SchemeService.CredentialLookup (argument);
    }

    // NOTE: create source account signature for the given block,
    // it includes any unsigned preceding records on the block,
    // and any other signatures already on the block.

    private Signature ComputeAccountSignature (Block block)
    {
        // Each signature gets a unique timestamp from the shared time source.
        var timestamp = UniqueTimeSource.GetUniqueTime ();

        // NOTE: the credential instance is used to compute the signature
        // and set the provided timestamp...

        var signature = new SignatureFormatter ()
            .WithAccountSelector (AccountSelector)
            .WithTimestamp (timestamp)
            .WithSignerCertificate (true)
            .WithScheme (Scheme)
            .WithBlock (block)
            .ComputeSignature (Credential, SignatureKind.Account);

        Trace (ShowSigning, "M4570-10: block #" + block.Sequence + " account signature:", ObjectDebugFormatter.ToDebugString (signature));

        return signature;
    }

    // NOTE: account-trust level validation for input blocks only,
    // implicitly throws on failure...

    private async Task ValidateBlockSignatures (Block block)
    {
        // The validator is given the balance as it would be after applying this block's records,
        // not the current balance.
        var balanceaccumulator = new BalanceAccumulator (Balance);

        balanceaccumulator.WithRecords (block.Records);

        var validation = await new BlockSignatureValidator (CredentialLookup, BlockValidationMode.AccountBook)
            .WithBalanceAmounts (balanceaccumulator.Amounts)
            .WithScheme (Scheme)
            .WithBlock (block)
            .VerifySignatures ();

        if (!validation.IsValid) // there was something wrong with input block...
        {
            throw new AccountValidationException ("E5064-26: account validation failed at block #"
                + block.Sequence + ".", validation.Error);
        }
    }

    // NOTE: for account creation the manifest item may be set;
    // may not be used on an account instance that has been opened;

    private void SetManifestItems (IEnumerable<ManifestItem> value)
    {
        // Throws AccountValidationException once the account has left Initial.
        Check (State is Initial);

        // An empty or null enumeration clears the given items, so creation writes no manifest
        // items.
        if(value?.Any () ?? false)
        {
            _givenmanifestitems = value.ToArray ();
        }
        else _givenmanifestitems = null;
    }

    // NOTE: fetches the account manifest items;
    // available for account after open;
    // available for self-processed account after account content is loaded;
    // useful after open but before transfer to read account servers...

    private IEnumerable<ManifestItem> GetManifestItems ()
    {
        // Blocks the calling thread until the event completes and rethrows its error through
        // WaitAndValidate.
        return QueueEvent(new GetManifestItemsEvent ()).WaitAndValidate().Result;
    }

    // NOTE: create a new empty account;
    // called from opening when no account manifest could be loaded;
    // seq #0 block contains a ManifestRecord and a signature for elements;
    // note that if provided given manifest items is dropped after account create;

    protected async void CreateWork ()
    {
        try
        {
            var mr = new ManifestRecord()
            {
                PublicKey = SecurityConverter.GetCredentialData (Credential),
                AccountSelector = AccountSelector,
                ManifestItems = _givenmanifestitems?.ToList (),
            };

            var next = new Block()
            {
                Records = [mr],
            };

            // The creation block carries only the account signature at this point. JOIN then sends
            // its TBS hash and the account signatures, and the minter's signatures are appended to
            // the block.
            next.Signatures = [ComputeAccountSignature (next)];

            // NOTE: register the account with the minter (JOIN+#0);

            next = await Minter_JOIN (next, mr); 

            // read block content and validate signatures...
            await LoadBlocks (next);

            // NOTE: account has been successfully created; write pending; then ready;
            QueueEvent (new CreateCompleteEvent ());
        }
        catch (Exception e)
        {
            QueueEvent (new ErrorEvent (e));
        }
    }

    // NOTE: actual transfer work;
    // limited to user generated transfer;
    // executed in a task;
    // the calling scheme has been verified as the same of he account;
    // and the vouchers has been verified to be within the account's available balance...

    private async Task<TransferMessage> TransferWork (TransferEvent e)
    {
        var transfer = new TransferRecord() 
        {
            Vouchers = [.. e.Amount],
            References = e.References?.ToList (),
        };

        var block = BlockPrepare (transfer);

        // The account signature is added first, so validators and the minter receive a block that
        // already carries it. ComputeAccountSignature signs over any signatures already on the
        // block.
        block = block.WithSignature (ComputeAccountSignature (block));

        // Validator signatures must be on the block before the TBS hash is taken below and before
        // MINT. The minter receives all signatures collected so far.
        block = await ValidationWork (block); // collect validator signatures...

        // NOTE: Minter-SEND...
        {
            var tbs = SecurityConverter.GetBlockTBSHash (block);
            // A fresh 32-byte random coin secret is created for each transfer.
            var coinsecret = SecurityConverter.CreateRandomBytes (32);
            var digestofvouchers = AmountConverter.ComputeDigestOfAmounts (transfer.Vouchers);
            // The sender token binds the coin secret to this block's TBS hash and to the voucher
            // digest. ReceiveWork rebuilds it from the same three inputs, so the receiver must
            // present exactly the same voucher list for the token to match.
            var senderToken = CoinComputations.GetSenderCoinToken (coinsecret, tbs, digestofvouchers);
            // The payload is encrypted with the coin secret and the TBS hash. Only a holder of the
            // transfer coin who also learns the sender block key, which equals this TBS hash, can
            // decrypt it in ReceiveWork or InquiryWork.
            var payload = CoinComputations.EncryptCoinPayload (coinsecret, tbs, transfer);

            var mintresponse = await Minter_MINT (block, tbs, payload, senderToken, digestofvouchers);
            var minterToken = mintresponse.MinterToken;

            block = block.WithSignatures (mintresponse.Signatures);

            // The transfer coin carries the coin secret together with the minter token. The
            // receiver decodes both from it, so the coin alone is enough to inquire or melt.
            var tc = new TransferCoin { Coin = CoinComputations.EncodeTransferCoin (coinsecret, minterToken) };

            block = block.WithAttribute (tc);

            // The block is finally validated and added to the book in TransferInProgress, so it is
            // marked unsaved and later written.
            await LoadBlocks (block); // one final signature verification...

            // BlockIdentifier is the TBS hash used for the coin. The receiver passes it on as
            // SenderBlock and uses it as the decryption key for the payload.
            return new TransferMessage { BlockIdentifier = tbs, Vouchers = transfer.Vouchers, References = transfer.References, Coin = tc.Coin };
        }
    }

    // NOTE: validation phase of send transaction;
    // collect one signature from each selected validator;

    private async Task<Block> ValidationWork (Block block)
    {
        var validators = await SchemeService.SelectValidators ();

        Trace (Verbose, "M4571-38: calling " + validators.Length + " validator(s) ...");

        // Validators are called concurrently. If any call fails, WhenAll fails and the whole
        // transfer fails.
        var signatures = await Task.WhenAll (
            validators.Select (v => ValidatorInvoke (v, block)));

        block = block.WithSignatures (signatures);

        return block;
    }

    // NOTE: one validation step;
    // send block plus all account blocks;
    // returns one signature;

    private async Task<Signature> ValidatorInvoke (IValidatorService validator, Block block)
    {
        var validation = new ValidationRequest
        {
            Blocks = [.. Book.GetBlocks (null).Select (i => i.Block), block],
        };

        var result = await validator.Validate (validation);

        // Only the first signature of each validator's response is kept; this yields null when the
        // response has none.
        return result.Signatures?.FirstOrDefault ();
    }

    // NOTE: work result processing for Transfer;

    private void TransferComplete (Task<TransferMessage> task, TransferEvent e)
    {
        Exception error = null;

        // task.Exception is the task's AggregateException and is passed as the transaction error
        // unchanged.
        if (task.Exception is Exception x)
        {
            error = x;
        }
        else e.Result = task.Result;

        // NOTE: waiters can be completed on the success path
        // only after all internal work is done and account state is again ready...
        // waiters may take action immediately upon completion...

        QueueEvent (new TransactionCompleteEvent (e, error));
    }
    
    // NOTE: account receive logic;
    // fetches missing coin information from the minter if needed;
    // unless decode-only, adds a receive block
    // confirmed by the minter (MELT)...

    private async Task<TransferMessage> ReceiveWork (ReceiveEvent e)
    {
        var vouchers = e.Message.Vouchers;
        var erefs = e.Message.References;
        var senderblockkey = e.Message.BlockIdentifier;
        // Decoding happens before any network call, so a malformed coin fails the receive without
        // contacting the minter.
        var coin = CoinComputations.DecodeTransferCoin (e.Message.Coin);

        // NOTE: If the transfer message does not contain sufficient information
        // to complete the transaction, request it from the minter, decode the payload,
        // and use the fetched values!!

        if (vouchers == null || senderblockkey == null)
        {
            Warning (true, "M5077-14: coin information unavailable, inquire ...");

            // A null block and a null sender token make this an inquiry only. Minter_MELT then
            // sends no Next hash and no signatures, so nothing is consumed.
            var inquiryResponse = await Minter_MELT (null, null, coin.MinterToken);

            Trace (true, LogSeverity.pimp, "M5089-14: coin information response:", ObjectDebugFormatter.ToDebugString (inquiryResponse));

            senderblockkey = inquiryResponse.SenderBlockKey;

            Check (senderblockkey != null, "E5090-06: sender block-key missing.");

            // The payload was encrypted with the coin secret and the sender's TBS hash. The
            // fetched vouchers and references replace whatever partial values the message carried.
            var decryptedPayload = CoinComputations.DecryptCoinPayload (
                coin.SenderSecret, senderblockkey,
                inquiryResponse.Payload);

            vouchers = decryptedPayload.Vouchers;
            erefs = decryptedPayload.References;
        }

        // NOTE: For decode operations, the message now contains the requested information...

        if (e.DecodeOnly == false)
        {
            var record = new ReceiveRecord ()
            {
                SenderBlock = senderblockkey, 
                Vouchers = vouchers,
                References = erefs,
            };

            var block = BlockPrepare (record);

            block = block.WithSignature (ComputeAccountSignature (block));

            var digestofvouchers = AmountConverter.ComputeDigestOfAmounts (vouchers);
            // This must reproduce the token built in TransferWork: the same secret, the sender
            // block key (the sender's TBS hash) and the digest of the same vouchers. A different
            // voucher list or order yields a different digest and token.
            var sendertoken = CoinComputations.GetSenderCoinToken (coin.SenderSecret, senderblockkey, digestofvouchers);
            var minterresponse = await Minter_MELT (block, sendertoken, coin.MinterToken);

            block = block.WithSignatures (minterresponse.Signatures);

            await LoadBlocks (block);
        }

        return new () { Coin = e.Message.Coin, BlockIdentifier = senderblockkey, Vouchers = vouchers, References = erefs };
    }

    // NOTE: work result processing for Receive;

    private void ReceiveComplete (Task<TransferMessage> task, ReceiveEvent e)
    {
        Exception error = null;

        if (task.Exception is Exception x)
        {
            error = x;
        }
        else e.Result = task.Result;

        // Completion waits for the state machine, so a successful receive is reported only after
        // the account is Ready again.
        QueueEvent (new TransactionCompleteEvent (e, error));
    }

    // NOTE: work method for inquiry API;
    // returns payload and other info of in progress transfer AKA the coin;
    // always returns a new instance of CoinInfo object;

    private async void InquiryWork (InquiryEvent e)
    {
        Exception error = null;
        CoinInfo info;

        try
        {
            var coin = CoinComputations.DecodeTransferCoin (e.Coin);
            var melt = await Minter_MELT (null, null, coin.MinterToken);
            info = new CoinInfo()
            {
                DigestOfVouchers = melt.DigestOfVouchers,
                SenderBlockKey = melt.SenderBlockKey,
                ProtectedPayload = melt.Payload,
            };

            // The payload can only be decrypted when the minter returned both the sender block key
            // and the protected payload. IsAvailable is true only after a successful decryption.
            if(info.SenderBlockKey != null && info.ProtectedPayload != null)
            {
                info.Payload = CoinComputations.DecryptCoinPayload (coin.SenderSecret, info.SenderBlockKey, info.ProtectedPayload);
            }

            info.IsAvailable = info.Payload != null;
            info.WasConsumed = melt.WasConsumed;

            e.Result = info;
        }
        catch (Exception x)
        {
            // Any failure, including a malformed coin, is reported inside CoinInfo.Error rather
            // than by failing the returned task.
            Warning (true, "W5070-30: inquiry request error, assume COIN invalid:", x);

            info = new CoinInfo();
            info.Error = x;
        }

        e.Result = info;

        e.Complete (error);
    }

    // NOTE: api method for creating a new account (on client)
    // on the server; send the block hash, manifest items and account signatures;
    // which is required for account-manifest-enabled minters;
    // other details are up to implementation;
    // returns a block; presumably the first block for account #0;

    private async Task<Block> Minter_JOIN (Block block, ManifestRecord manifest)
    {
        var request = new JoinRequest()
        {
            First = SecurityConverter.GetBlockTBSHash (block),
            ManifestItems = manifest.ManifestItems,
            Signatures = block.Signatures.Where (s => s.Kind == SignatureKind.Account).ToList (),
        };

        // The minter is selected for each request; none is kept across calls.
        var response = await (await SchemeService.SelectMinter ()).Join (request);

        block = block.WithSignatures (response.Signatures);

        return block;
    }

    // NOTE: send/MINT message to minter;

    private async Task<MintResponse> Minter_MINT (Block block,
        byte[] next, byte[] payload,  byte[] sendertoken, byte[] digestofvouchers)
    {
        // DigestOfBalance is computed over the balance after this block's records are applied, so
        // the minter sees the post-transfer state. Last links to the previous block and Next is
        // this block's TBS hash.
        var digestofbalance = AmountConverter.ComputeDigestOfAmounts (
            new BalanceAccumulator (Balance)
                .WithRecords (block.Records)
                .Amounts);

        var minter = await SchemeService.SelectMinter ();

        var request = new MintRequest()
        {
            Signatures = block.Signatures?.ToList (),
            Last = block.Previous,
            Next = next,
            DigestOfBalance = digestofbalance,
            DigestOfVouchers = digestofvouchers,
            Payload = payload,
            SenderToken = sendertoken,
        };

        return await minter.Mint (request);
    }

    // NOTE: send/MELT message to minter;
    // also send check of inquiry for coin content;

    private async Task<MeltResponse> Minter_MELT (Block block, byte[] sendertoken, byte[] mintertoken)
    {
        var request = new MeltRequest()
        {
            Next = block != null ? SecurityConverter.GetBlockTBSHash (block) : null,
            SenderToken = sendertoken,
            MinterToken = mintertoken,
            Signatures = block?.Signatures,
        };

        var minter = await SchemeService.SelectMinter ();
        return await minter.Melt (request);
    }

    // NOTE: set internal member value;
    // can only be set when account is first created;

    private void SetCredential (ICredential value)
    {
        // Credential is read lazily for AccountPublicKey and AccountIdentifier. Restricting
        // changes to Initial keeps those values consistent with signing.
        if(State is Initial)
        {
            _credential = value;
        }
        else throw new InvalidOperationException (
            "E4568-06: cannot set credential in state [" + State?.ToString () + "].");
    }

    // NOTE: set internal member value;
    // can only be set when account is first created;

    private void SetLabel (string argument)
    {
        // The selector, and the identifier built from it, are cached on first use. After that the
        // label is frozen even in Initial, so the cached values cannot drift from the label.
        if(!(State is Initial) || _accountselector.IsValueCreated)
        {
            throw new InvalidOperationException (
                "E5075-08: label cannot be set at this time.");
        }

        // NOTE: the value is checked in ValidateAccountSelector;

        _label = argument;
    }

    // NOTE: work completion for create;
    // signal create done or failed;

    private void CreateComplete (Task task)
    {
        if(task.Exception is Exception x)
        {
            QueueEvent (new ErrorEvent (x));
        }
        else QueueEvent (new CreateCompleteEvent ());
    }

    // NOTE: prepare block for account use;

    private Block BlockPrepare (params Record[] records)
    {
        // Throws AccountValidationException when the book does not allow a transfer, before any
        // signing or network call.
        Check (Book.CanTransfer);

        // The new block continues the chain. For example, with LastSequence 4 the block gets
        // sequence 5 and Previous is the identifier of block 4.
        return new Block()
        {
            Sequence = Book.LastSequence + 1,
            Previous = Book.LastBlockID,
            Records = [.. records],
        };
    }

    private byte[] GetRandomNonce (int length)
    {
        var nonce = new byte[length];
        System.Security.Cryptography.RandomNumberGenerator.Create ().GetBytes (nonce);

        return nonce;
    }
    #endregion // class
}
