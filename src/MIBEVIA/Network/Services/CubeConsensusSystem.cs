/*
 * Reads and writes signed attachments in a consensus repository reached over HTTP, using one X.509
 * credential both to connect and to sign. The repository client, security context and signer
 * reference are each built lazily on first use, and building the client awaits a status call, so
 * the first query or attach pays for connecting. When the instance is built for a minter, the
 * three account and coin queries first await membership: the service-group attachment is found and
 * its certificate registered once, and the resulting task is reused until InvalidateMembership
 * replaces it. Attach serializes, signs and sends one attachment. QueryLast walks attachments
 * backward in time until one has a signature that verifies.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using Common;
using CUBE4265;
using CUBE4265.Converters;
using CUBE4265.Data;
using CUBE4265.Network;
using CUBE4265.Security;
using Security.Context;
using Serialization.S4450;
using MIBEVIA.Data.Consensus;
using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Network.Services
{
    public class CubeConsensusSystem : IConsensusSystem
    {
        /// <summary>
        /// Holds a task rather than a client so that connecting and the status check run once. The
        /// task, including a failed one, is then kept for the life of the instance.
        /// </summary>
        private readonly Lazy<Task<ICUBE4365Client>> _repository;
        private readonly Lazy<SignerReference> _signerreference;
        /// <summary>
        /// ValidateSecurity throws for credentials that are not X.509. Lazy keeps that exception,
        /// so every later read of Security throws it again.
        /// </summary>
        private readonly Lazy<ISecurityContext> _security;
        /// <summary>
        /// Not readonly because InvalidateMembership swaps in a fresh Lazy to force
        /// re-registration.
        /// </summary>
        private Lazy<Task<ServiceMembership>> _membership;

        public MIBEVIA.Security.ICredential Credential { get; }
        public bool IsMembershipRequired { get; }
        /// <summary>
        /// Read from the manifest on each access. ValidateRepository uses it as the address of the
        /// HTTP client.
        /// </summary>
        public string Location { get { return this.Manifest.CoinRepositoryURI; } }
        public MIBEVIA.Schemes.ISchemeManifest Manifest { get; }
        public Task<ServiceMembership> Membership { get { return this._membership.Value; } }
        protected DORLERIA.Security.PfxProtectionService Protection { get; }
        protected Task<ICUBE4365Client> Repository { get { return this._repository.Value; } }
        /// <summary>
        /// Stays null until Repository is first awaited and the status call completes.
        /// </summary>
        protected StatusResponse RepositoryStatus { get; private set; }
        protected ISecurityContext Security { get { return this._security.Value; } }
        /// <summary>
        /// Callback used only to verify signatures by users other than this credential's user. If
        /// it is null, such a signature makes LookupAttachmentSigner throw, which ends the query.
        /// </summary>
        public Func<string, Task<MIBEVIA.Security.ICredential>> SignerLookup { get; set; }
        protected SignerReference SignerReference { get { return this._signerreference.Value; } }

        #region Constructors
        /// <summary>
        /// Only stores state and sets up lazy factories; nothing contacts the repository here.
        /// Passing forminter true makes the account and coin queries wait for membership
        /// registration first.
        /// </summary>
        public CubeConsensusSystem(MIBEVIA.Schemes.ISchemeManifest manifest, MIBEVIA.Security.ICredential mintercredential, bool forminter)
        {
            this.Manifest = manifest;
            this.Credential = mintercredential;

            this.Protection = new DORLERIA.Security.PfxProtectionService();

            this.IsMembershipRequired = forminter;

            this._repository = new Lazy<Task<ICUBE4365Client>>(this.ValidateRepository);
            this._signerreference = new Lazy<SignerReference>(this.ValidateSignerReference);
            this._security = new Lazy<ISecurityContext>(this.ValidateSecurity);

            // Sets up the first membership Lazy so that Membership never reads an unset field.
            this.InvalidateMembership();
        }

        public override string ToString()
        {
            return GetType().Name;
        }

        protected virtual bool Verbose { get { return ClassTrace.IsTraceEnabled(typeof(CubeConsensusSystem)); } }

        protected void Trace(bool condition, string message, params object[] data)
        {
            this.Trace(condition, LogSeverity.debug, message, data);
        }

        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            // The header pads this object's type name, from ToString, to 30 characters, and a
            // stack trace is appended as extra data.
            if (condition) { Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).WithData(Log.GetStackTrace()).Submit(); }
        }
        #endregion

        #region Initialization
        private ISecurityContext ValidateSecurity()
        {
            //
            // Validate that a security context exists for the caller.  This WILL NOT
            // require a password value though a result may not be returned.
            //
            if (this.Credential is MIBEVIA.Security.ICredentialX509 _X509)
            {
                return this.Protection.OpenCredential(_X509.Certificate);
            }
            else
            {
                throw new NotSupportedException("E5076-08: VXCCS credential [" + this.Credential + "] was not supported.");
            }
        }

        private async Task<ICUBE4365Client> ValidateRepository()
        {
            //
            // First, establish a connection to the CUBE client instance.  This must
            // be done and receive a respsonse or the whole system is unworkable.
            //
            var _client = new CubeHttpClient
            {
                Location = Location,
                Credential = this.Security
            };

            Trace(Verbose, "M5062-16: VXCCS repository " + Location.Quote() + " connect ...");
            // Reading Security here triggers ValidateSecurity first. If the status call fails, the
            // exception becomes the cached repository task and every later await rethrows it.
            this.RepositoryStatus = await _client.Status(null);

            return _client;
        }

        private SignerReference ValidateSignerReference()
        {
            // Taken from the security context. SignAttachment passes it as the identity that signs
            // each outgoing attachment.
            return new SignerReference
            {
                UserName = Security.UserName,
                KeyIdentifier = Security.KeyIdentifier
            };
        }

        public void InvalidateMembership()
        {
            // A task already returned by Membership is unaffected. The next read of Membership
            // reruns the whole lookup and registration.
            _membership = new Lazy<Task<ServiceMembership>>(this.ValidateMembership);
        }

        private async Task<ServiceMembership> ValidateMembership()
        {
            var _client = await this.Repository;
            // QueryServiceMembership does not call EnsureMembership, so this lookup cannot wait on
            // itself.
            var _membership = await this.QueryServiceMembership();
            if (_membership == null) { throw new Exceptions.MembershipException("E5078-09: minter service membership certificate not found in " + _client.Location.Quote() + "."); }

            Trace(Verbose, "M5078-08: VXCCS found membership certificate for " + this.Security.UserName.Quote() + ", registering at " + _client.Location.Quote() + " ...");

            var _manifest = new ManifestRequest
            {
                Action = "register",
                ContentType = "cfs/gmc-4537-09",
                Content = _membership.CertificateData
            };
            // The registration result is not inspected. Only an exception from the call stops the
            // membership task from succeeding.
            await _client.Manifest(_manifest);

            Trace(Verbose, "M5078-08: VXCCS group membership registered.");

            return _membership;
        }
        #endregion

        #region Public API
        /// <summary>
        /// The content type is chosen from the runtime type of the attachment. Unlike the queries,
        /// attaching does not wait for membership.
        /// </summary>
        public async Task Attach(byte[] consensuskey, ConsensusAttachment attachment, DateTime timestamp, string reader = null)
        {
            var _contenttype = GetContentTypeForAttachment(attachment);
            var _content = new Serialization.AttachmentSerializer().SerializeToArray(attachment);
            var _result = await this.Attach(consensuskey, _content, _contenttype, timestamp, reader);
            Trace(Verbose, "M5076-17: VXCCV consensus " + consensuskey.To20String() + " element [" + attachment.GetType().Name + "] attached:", attachment.ToDebugString(), _result.ToDebugString());
        }

        public async Task<AccountRegistration> QueryAccountRegistration(byte[] consensuskey)
        {
            await this.EnsureMembership();
            return await this.QueryLast<AccountRegistration>(consensuskey, "mibevia/account-registration");
        }

        public async Task<AccountState> QueryAccountState(byte[] consensuskey)
        {
            await this.EnsureMembership();
            return await this.QueryLast<AccountState>(consensuskey, "mibevia/account-state");
        }

        public async Task<CoinAttachment> QueryCoin(byte[] coinanchor)
        {
            await this.EnsureMembership();
            return await this.QueryLast<CoinAttachment>(coinanchor, "mibevia/coin");
        }

        /// <summary>
        /// Without an anchor, the key comes from the manifest, this credential's user name and the
        /// role "minter". SchemeAuthority passes an explicit anchor to check another service's
        /// membership.
        /// </summary>
        public Task<ServiceMembership> QueryServiceMembership(byte[] anchor = null)
        {
            anchor = anchor ?? Schemes.SchemeComputations.GetServiceMembershipConsensusKey(this.Manifest, this.Security.UserName, "minter");
            var _contenttype = "mibevia/service-group";
            return this.QueryLast<ServiceMembership>(anchor, _contenttype);
        }
        #endregion

        #region Helpers
        private async Task EnsureMembership()
        {
            //
            // Don't allow queries until we know this client has permissions to the rest of the
            // consensus data.  This is only done once on the initial request then its cached
            // for all future conversations with the consensus.
            //
            if (this.IsMembershipRequired)
            { await this.Membership; }
        }

        private async Task<AttachResult> Attach(byte[] consensuskey, byte[] content, string contenttype, DateTime timestamp, string reader = null)
        {
            // Index "." matches the ContentIndex that QueryLast asks for. Read access goes to the
            // given reader, or to the manifest's minter group when reader is null.
            var _attachment = new AttachParameters
            {
                ActionCode = AttachAction.Attach,
                ContentType = contenttype,
                Content = content,
                Index = ".",
                AccessControl = AttachmentAccessConverter.WithEntry(new AttachmentAccessControl(), reader ?? this.Manifest.MinterGroupName, AccessPrivilege.Read)
            };
            // Signing comes after all other fields are filled, because SignAttachment also fills
            // ContentKey and signs the parameters as they stand.
            _attachment.Signature = this.SignAttachment(consensuskey, _attachment, timestamp);

            var _client = await this.Repository;
            var _request = await _client.Attach(consensuskey, new[] { _attachment });
            // Exactly one attachment is sent, so only the first result matters. An empty result
            // list is treated as failure.
            var _result = _request.Results.FirstOrDefault();
            if (_result == null) { throw new ApplicationException("E5076-07: VXCCS attachment result NOT received."); }
            else { return _result; }
        }

        /// <summary>
        /// Pages backward through attachments until one of the requested type has a verifying
        /// signature. For example, if a batch holds times t3, t2 and t1 and none is valid, Before
        /// becomes t1 and the next request continues after it. An empty batch ends the search with
        /// no result.
        /// </summary>
        private async Task<T> QueryLast<T>(byte[] consensuskey, string contenttype)
        {
            var _query = new QueryParameters
            {
                Direction = QueryDirection.Backward,
                ContentType = contenttype,
                ContentIndex = ".",
                Before = default(DateTime)
            };

            //
            // This will result in the query taking multiple samples of
            // query data to find one valid attachment.
            //
            AttachResult _found = null;
            var _client = await this.Repository;
            while (_found == null)
            {
                var _response = await _client.Query(new QueryRequest
                {
                    AnchorKey = consensuskey,
                    WantContent = true,
                    Parameters = _query
                });
                //
                // If there is no records of matching attachments
                // then exit the loop, leaving not _found.
                //
                var _attachments = _response.Attachments;
                // A null or empty batch means nothing further to examine, so the loop exits with
                // _found still null.
                if (_attachments == null || _attachments.Any() == false) { break; }
                else
                {
                    foreach (var _attachment in _attachments)
                    {
                        // Before is advanced before any check, so skipped and invalid attachments
                        // still move the paging cursor.
                        _query.Before = _attachment.UpdateTime;
                        //
                        // First eliminate all attachments that don't match
                        // the type requested by the caller.  Then validate
                        // each attachment.
                        //
                        var _match = contenttype == _attachment.ContentType;
                        // Only attachments whose type equals the requested one are verified, which
                        // avoids signer lookups for other content.
                        if (_match) _match = await this.IsValidAttachment(consensuskey, _attachment, contenttype);
                        if (_match) { _found = _attachment; break; }
                    }
                }
            }

            // Returns default(T), null for these reference types, when no valid attachment was
            // found.
            return _found == null ? default(T) : new Serialization.AttachmentSerializer().DeserializeFromBuffer<T>(_found.Content);
        }

        /// <summary>
        /// An attachment is valid when at least one signature verifies. For example, with three
        /// signatures where one signer cannot be resolved, one fails and one verifies, the count is
        /// 1 and the attachment is valid. A null signature list counts as zero.
        /// </summary>
        private async Task<bool> IsValidAttachment(byte[] consensuskey, AttachResult attachment, string contenttype)
        {
            var _signatures = attachment.Signatures;
            var _numberofvalidsignatures = 0;
            foreach (var _signature in _signatures ?? Enumerable.Empty<AttachmentSignature>())
            {
                var _signer = await this.LookupAttachmentSigner(_signature.UserName);
                if (_signer == null) continue;

                var _attachment = new AttachmentToBeSigned(consensuskey, attachment);
                var _formatter = new AttachmentSignatureFormatter(_signer);
                if (_formatter.VerifySignature(_attachment, _signature))
                { _numberofvalidsignatures += 1; }
            }

            var _valid = 0 < _numberofvalidsignatures;
            // Logged only when tracing is enabled: at debug level for a valid attachment, at
            // warning level for one with no valid signature.
            if (this.Verbose)
            {
                Log.Create(_valid ? LogSeverity.debug : LogSeverity.warning)
                    .WithHeader("R5076-11: VXCCS signature validation (" + consensuskey.To20String() + ", " + contenttype + ") found " + _numberofvalidsignatures + " valid signatures:")
                    .WithFormattedData(attachment)
                    .Submit();
            }

            return _valid;
        }

        /// <summary>
        /// The own user is verified with the certificate without its private key. Other users go
        /// through SignerLookup, where a failing lookup is always logged and returns null so that
        /// signature is skipped. With no callback configured, an exception is thrown.
        /// </summary>
        private async Task<IAttachmentSigner> LookupAttachmentSigner(string username)
        {
            //
            // We're connected speaking the client certificate that belongs to the caller.
            // This indicates that he's the requested user and we can sign with his certificate.
            //
            if (username == this.Security.UserName) return new X509AttachmentSigner(this.Security.GetX509Certificate2(withkey: false));
            //
            // When the client is a foreing service or bridge, rely on the caller to provide access
            // to the signer certificate.  This is done by callback of the =SignerLookup= method.
            //
            else if (this.SignerLookup != null)
            {
                Trace(Verbose, "R5077-18: VXCCS attachment signer " + username.Quote() + " lookup ...");
                try { return new CubeAttachmentSigner(await this.SignerLookup(username)); }
                catch (Exception _e)
                {
                    Trace(true, LogSeverity.warning, "W5083-18: attachment signer " + username.Quote() + " was not found:", _e);
                    return null;
                }
            }
            else { throw new NotSupportedException("E5078-10: VXCCS signer lookup not configured."); }
        }

        /// <summary>
        /// CoinInFlight and CoinReceipt share the "mibevia/coin" type, so QueryCoin reads either
        /// back as a CoinAttachment. Any other attachment type throws.
        /// </summary>
        private string GetContentTypeForAttachment(ConsensusAttachment attachment)
        {
            if (attachment is AccountRegistration) { return "mibevia/account-registration"; }
            else if (attachment is AccountState) { return "mibevia/account-state"; }
            else if (attachment is CoinInFlight || attachment is MIBEVIA.Data.Consensus.CoinReceipt) { return "mibevia/coin"; }
            else if (attachment is MIBEVIA.Data.Consensus.ServiceMembership) { return "mibevia/service-group"; }
            else throw new ArgumentException("E5076-06: attachment content [" + attachment + "] was not supported.");
        }

        /// <summary>
        /// Needs the certificate with its private key. ContentKey defaults to the SHA-256 of the
        /// content unless the caller set it, and the timestamp is passed through unchanged;
        /// SchemeAuthority passes default(DateTime).
        /// </summary>
        private AttachmentSignature SignAttachment(byte[] consensuskey, AttachParameters attachment, DateTime timestamp)
        {
            attachment.ContentKey = attachment.ContentKey ?? attachment.Content.ToSHA256();
            var _signer = new X509AttachmentSigner(this.Security.GetX509Certificate2(withkey: true));
            return new AttachmentSignatureFormatter(_signer)
                .ComputeSignature(this.SignerReference, new AttachmentToBeSigned(consensuskey, attachment), timestamp);
        }
        #endregion
    }
}
