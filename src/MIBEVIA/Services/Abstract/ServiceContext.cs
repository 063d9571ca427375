/*
 * Per-operation state for a service call: it derives the account's signature, credential,
 * identifier and anchor from the signatures it is given. It also collects a text report and any
 * failure. Every derived value is lazy and cached, so SetSignatures has to run before any account
 * property is read. Dispose hands the method, flow, error and report to the service context log.
 */
namespace MIBEVIA.Services.Abstract
{
    using Common;
    using Common.Stateful;
    using Common.Collections;
    using System.Text;
    using MIBEVIA.Converters;
    using MIBEVIA.Data;
    using MIBEVIA.Schemes;
    using MIBEVIA.Security;

    public abstract class ServiceContext : IDisposable
    {
        /// <summary>
        /// Signatures given to this context; the account signature is chosen from them on first
        /// use.
        /// </summary>
        protected readonly OrderedSet<Signature> _givensignatures;
        protected readonly Lazy<Signature> _accountsignature;
        protected readonly Lazy<ICredential> _accountowner;
        /// <summary>
        /// Read through subclasses such as MinterContext; its value is taken from UniqueTimeSource
        /// on first access and then kept.
        /// </summary>
        protected readonly Lazy<DateTime> _timestamp;
        protected readonly Lazy<byte[]> _accountid;
        protected readonly ServiceBase _service;

        private StringBuilder? _report = null;

        public Exception? Error { get; private set; }

        public ICredential AccountCredential => _accountowner.Value;

        public byte[] AccountIdentifier => _accountid.Value;

        public byte[] AccountSelector => AccountSignature.AccountSelector;

        public byte[] AccountAnchor => AccountIdentifier.GetAccountConsensusKey(ConsensusKeyUsage.Registration);

        public Signature AccountSignature => _accountsignature.Value;

        public string? FlowName { get; set; }

        protected string? Method { get; }

        /// <summary>
        /// The lazy chain runs signature, then credential, then identifier: the identifier needs
        /// both the credential's key identifier and the signature's account selector.
        /// </summary>
        public ServiceContext(ServiceBase service, string? method = null, string? flow = null)
        {
            Method = method;
            FlowName = flow;
            _service = service ?? throw new ArgumentNullException(nameof(service));
            _givensignatures = new OrderedSet<Signature>();
            _accountsignature = new Lazy<Signature>(ValidateAccountSignature);
            _accountowner = new Lazy<ICredential>(ValidateAccountCredential);
            _accountid = new Lazy<byte[]>(ValidateAccountIdentifier);
            _timestamp = new Lazy<DateTime>(ValidateTimestamp);
        }


        /// <summary>
        /// Appends a message to this context's report.
        /// </summary>
        public void ReportMessage(string message)
        {
            // The report buffer is only allocated when the first message arrives, so Dispose
            // passes null when nothing was reported.
            _report = _report ?? new();
            _report.AppendLine(message);
        }

        /// <summary>
        /// Reports a message indicating the reason the minter failes.
        /// </summary>
        public void SetFailed(Exception ex)
        {
            Error = ex;
            ReportMessage($"E5076-02: minter context failed:\n{ex.ToSummaryString()}");
        }

        private Signature ValidateAccountSignature()
        {
            // Picks the single signature of kind Account from those given through SetSignatures;
            // TheOneAndOnly decides what happens when there is none or more than one.
            return _givensignatures.Where(s => s.Kind == SignatureKind.Account).TheOneAndOnly();
        }

        private ICredential ValidateAccountCredential()
        {
            return SecurityConverter.GetCredential(AccountSignature.SignerPublicKey);
        }

        private byte[] ValidateAccountIdentifier()
        {
            // Combines the service's scheme URI, the account key identifier and the selector from
            // the account signature.
            return AccountComputations.ComputeAccountIdentifier(_service.SchemeURI, AccountCredential.KeyIdentifier, AccountSignature.AccountSelector);
        }

        private DateTime ValidateTimestamp()
        {
            return UniqueTimeSource.GetUniqueTime();
        }

        public void SetSignatures(IEnumerable<Signature> signatures)
        {
            // A null sequence adds nothing. Signatures added after the account values were first
            // read do not change those cached values.
            _givensignatures.AddRange(signatures ?? Enumerable.Empty<Signature>());
        }

        #region Conveniency methods
        /// <summary>
        /// Checks the account signature over the selector, the scheme and the given block key,
        /// using the credential taken from that same signature's public key.
        /// </summary>
        public bool VerifyAccountSignature(byte[] blockkey)
        {
            return new SignatureFormatter()
                .WithAccountSelector(AccountSelector)
                .WithScheme(_service.Scheme)
                .WithBlockKey(blockkey)
                .VerifySignature(AccountCredential, AccountSignature);
        }
        #endregion

        #region IDisposable support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Runs whenever the context is disposed, so every operation, successful or failed,
            // gets a log entry with its report.
            Diagnostics.ServiceContextLog.Capture(this, Method, FlowName, Error, _report?.ToString());
        }
        #endregion
    }
}
