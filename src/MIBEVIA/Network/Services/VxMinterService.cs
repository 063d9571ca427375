/*
 * Implements the minter side of a scheme: it registers accounts (join), issues coins against an
 * account's next block (mint), and lets a receiver inquire about or consume a coin (melt), all by
 * querying and attaching records in a consensus system. InitializeOverride must complete first,
 * because it builds the CubeConsensusSystem and assigns Consensus only after the service has
 * registered and found its group membership; join, mint and melt all read and write through that
 * Consensus. Account state holds the last block key and the last minted coin. A coin is stored
 * under a key derived from the scheme URI and a random minter token, first as a CoinInFlight when
 * minted and later as a CoinReceipt when consumed. Join, mint and melt each mark the context as
 * failed and rethrow on any error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common;
using CUBE4265;
using CUBE4265.Data;
using MIBEVIA.Converters;
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Consensus;
using MIBEVIA.Data.Credentials;
using MIBEVIA.Data.Network;
using MIBEVIA.Diagnostics;
using MIBEVIA.Exceptions;
using MIBEVIA.Messages;
using MIBEVIA.Schemes;
using MIBEVIA.Security;
using MIBEVIA.Services.Abstract;

namespace MIBEVIA.Network.Services
{
    /// <summary>
    /// VX MINTER block computation service.
    /// </summary>
    public class VxMinterService : MinterService
    {
        #region  constants

        /// <summary>
        /// Length of the random token CoinCreate generates for each new coin; the token is returned
        /// to the sender and, combined with SchemeURI, yields the coin's consensus key.
        /// </summary>
        public const int MinterTokenLength = 6; // size of minter-token in bytes

        #endregion //constants

        #region  attributes

        /// <summary>
        /// The service registration timeout.
        /// </summary>
        public static readonly TimeSpan ServiceRegistrationTimeout = TimeSpan.FromSeconds(10);

        #endregion //attributes

        #region  properties

        /// <summary> Service consensus system. </summary>
        public IConsensusSystem Consensus { get; private set; }

        /// <inheritdoc />
        public override ICredential Credential { get; }
        /// <inheritdoc />
        public override string SchemeURI { get; }
        /// <inheritdoc />
        public override ServiceKind Kind => ServiceKind.minter;

        /// <summary> Coin repository location. </summary>
        public string Location => Manifest?.CoinRepositoryURI;

        /// <summary>
        /// Repository service API.
        /// </summary>
        protected ICUBE4365Client Repository { get; private set; }

        /// <summary> Disposal context. </summary>
        private DisposalContext Disposal { get; }

        #endregion //properties

        #region  construction

        /// <summary>
        /// Initializes a new instance of the <see cref="VxMinterService"/> class.
        /// </summary>
        /// <param name="schemeuri">     The scheme universal resource identifier. </param>
        /// <param name="credential"> The service credential. </param>
        public VxMinterService(string schemeuri, ICredential credential)
        {
            // Both values are required; a null scheme URI or credential fails construction instead
            // of failing later during registration or signing.
            SchemeURI = schemeuri ?? throw new ArgumentNullException(nameof(schemeuri));
            Credential = credential ?? throw new ArgumentNullException(nameof(credential));
            Disposal = new DisposalContext(true);
        } 

        #endregion //construction

        #region  boilerplate

        /// <summary> Diagnostics trace adapter. </summary>
        protected override bool ShowEvents => false;
        /// <summary> Diagnostics trace adapter. </summary>
        protected bool ShowAnchors => false;
        /// <summary> Diagnostics trace adapter. </summary>
        protected bool ShowAttach => false;
        /// <summary> Diagnostics trace adapter. </summary>
        protected bool Verbose => false;
        /// <summary> Diagnostics trace adapter. </summary>
        protected bool ShowIO => ClassTrace.IsTraceEnabled(typeof(VxServiceMessageTraceFlag));

        /// <summary> Internal consistency validation. </summary>
        protected void Check(bool condition, string message)
        {
            // Logs a warning with the current stack trace before throwing, so a failed consistency
            // check is visible in the log even if the exception is caught further up.
            if (!condition) { Warning(true, message, Log.GetStackTrace()); throw new ApplicationException(message); }
        }

        #endregion //boilerplate

        #region  override

        /// <inheritdoc />
        protected override async Task InitializeOverride()
        {
            Trace(true, "M5062-12: VX minter " + GetKeyID20() + " initialize ...");

            // The manifest comes from the scheme and configures the consensus system together with
            // this service's own credential.
            var manifest = await this.Scheme.GetManifest();
            // Signer credentials needed by the consensus system are resolved through
            // GetSignerCredential, which prefers this service's credential and the account's
            // before any lookup.
            var consensus = new CubeConsensusSystem(manifest, this.Credential, true) { SignerLookup = GetSignerCredential };

            // Registration and membership polling run against the local consensus instance before
            // it is published, so a timeout or membership failure here aborts initialization with
            // Consensus still unset.
            await InitializeGroupMembershipCertificate(consensus);

            // Assigned last; join, mint and melt all go through this property.
            this.Consensus = consensus;

            Trace(true, "M5062-12: VX minter " + GetKeyID20() + " initialization completed.");
        }

        /// <inheritdoc />
        protected override async Task JoinOverride(MinterContext context, JoinRequest request, JoinResponse response)
        {
            try
            {
                context.SetSignatures(request.Signatures); // this is important since a minter can receive signature(s) from constructed timestamps for accounts originating from peer minters

                // The first block is rebuilt from the requested manifest items, and its TBS hash
                // is the key that ties the account to that first block.
                var first_block = BuildFirstBlock(context, request.ManifestItems);
                var first_block_key = SecurityConverter.GetBlockTBSHash(first_block);

                // verify credential proof-of-ownership signature
                if (!context.VerifyAccountSignature(first_block_key)) { throw new SignatureException("E5062-32: invalid account signature."); }

                // The account anchor is the consensus key under which both the registration and
                // the account state are attached.
                var account_key = context.AccountAnchor;

                // Join is repeatable: with no registration one is attached for this first block
                // key; an existing registration with the same first block key is accepted; one
                // with a different first block key is rejected.
                var regap = await this.Consensus.QueryAccountRegistration(account_key);
                if (regap == null) { regap = new AccountRegistration { FirstBlockKey = first_block_key }; await this.Consensus.Attach(account_key, regap); }
                else if (!regap.FirstBlockKey.SequenceEqual(first_block_key)) { throw new InvalidOperationException("E5062-21: account registration failed."); }

                // Account state is created only once; a repeated join leaves an existing state,
                // and any blocks minted since, untouched.
                var aspec = await this.Consensus.QueryAccountState(account_key);
                if (aspec == null) 
                {
                    // A new account starts at sequence 0 with the first block key as its last
                    // block, so the first mint must name this key as its Last block.
                    aspec = new AccountState
                    {
                        AccountIdentifier = context.AccountIdentifier,
                        LastBlockSequence = 0,
                        LastBlockKey = first_block_key,
                    };

                    // Attached with the context timestamp, unlike the registration above.
                    await this.Consensus.Attach(account_key, aspec, context.Timestamp); 
                }
                
                // The minter countersigns the first block key, also on a repeated join, so the
                // client receives the registration signature either way.
                response.Signatures = new List<Signature> { context.ComputeMinterSignature(first_block_key, SignatureKind.MinterAccountRegistration) };
            }
            catch (Exception x) { context.SetFailed(x); throw x.PreserveStackTrace(); }
        }

        /// <inheritdoc />
        protected override async Task MintOverride(MinterContext context, MintRequest request, MintResponse response)
        {
            // Set when the request repeats a mint that already advanced the account state; the
            // replay then re-issues the existing coin.
            var isreplay = false;
            try
            {
                context.SetSignatures(request.Signatures); // this is important since a minter should not sign a block if any other party did not

                // Both block keys must be present and exactly 32 bytes; ValidateBlockKey throws
                // otherwise because null is not permitted here.
                var bslast = ValidateBlockKey(request.Last);
                var bsnext = ValidateBlockKey(request.Next);

                var account_key = context.AccountAnchor;

                var saccount = await this.Consensus.QueryAccountState(account_key);
                if (saccount == null) { throw new ApplicationException("E2053-01: VXCM account not registered."); }

                // Example: state last block K1 and request Last K1, Next K2 is a normal mint; if
                // the state already holds K2 and the same request arrives again, Last differs but
                // Next matches, so it is a replay; any other combination is rejected as a state
                // mismatch.
                if (!AreEqual(saccount.LastBlockKey, bslast))
                {
                    if (AreEqual(saccount.LastBlockKey, bsnext))
                    {
                        isreplay = true;
                        Trace(true, LogSeverity.warning, "M5076-19: TODO: VXCM replay MINT, checks?.");
                    }
                    else { throw new ApplicationException("E2053-07: VXCM account state mismatch, requested: " + DigestFormatter.To20String(bslast) + ", most-recent: " + DigestFormatter.To20String(saccount.LastBlockKey)); }
                }

                // Signatures are checked on the next block key, together with the account
                // credential and balance digest, before any state is written, so an invalid
                // request leaves the account unchanged.
                var validator = new BlockSignatureValidator(CredentialLookup, BlockValidationMode.MinterCoin);
                var bverify = await validator.WithCredential(context.AccountCredential).WithDigestOfBalance(request.DigestOfBalance).WithSignatures(request.Signatures).WithScheme(Scheme).WithBlockKey(bsnext).VerifySignatures();
                if (!bverify.IsValid) { throw new ApplicationException("E5064-34: VXCM signature requirements.", bverify.Error); }

                MinterCoinInfo coinfo;
                // A replay reuses the coin recorded as last minted instead of creating a new
                // token, so a retried mint returns the same minter token to the client.
                if (!isreplay) { coinfo = CoinCreate(bsnext, request.SenderToken, request.Payload, request.DigestOfVouchers); }
                else
                {
                    coinfo = new MinterCoinInfo { CIF = saccount.LastMintedCoin };
                    // The consensus key is recomputed from the stored token, with the same
                    // derivation CoinCreate uses.
                    coinfo.CoinConsensusKey = CoinComputations.GetCoinConsensusKey(SchemeURI, coinfo.CIF.MinterToken);
                }

                // The account advances to the next block and remembers the coin; on a replay these
                // are the values already stored.
                saccount.LastBlockKey = bsnext;
                saccount.LastMintedCoin = coinfo.CIF;
                
                // Account state is attached before the coin record.
                await this.Consensus.Attach(account_key, saccount);
                // A replay leaves a coin that was received meanwhile as it is: the coin in flight
                // attached over its receipt would be received twice.
                if (!isreplay || !(await this.Consensus.QueryCoin(coinfo.CoinConsensusKey) is CoinReceipt)) { await this.Consensus.Attach(coinfo.CoinConsensusKey, coinfo.CIF); }

                // The minter signs the next block key as a coin signature and hands back the token
                // the receiver will need to melt the coin.
                response.Signatures = new List<Signature> { context.ComputeMinterSignature(bsnext, SignatureKind.MinterCoin) };
                response.MinterToken = coinfo.CIF.MinterToken;
            }
            catch (Exception x)
            {
                // Unlike join and melt, a mint failure is also logged as a warning with the
                // exception.
                Warning(true, "W5063-27: VXCM method MINT failed: " + x.Message, x);
                context.SetFailed(x);
                throw x.PreserveStackTrace();
            }
        }

        /// <inheritdoc />
        protected override async Task MeltOverride(MinterContext context, MeltRequest request, MeltResponse response)
        {
            // Set when the coin already carries a receipt for the same receiver block, so
            // consuming it again writes nothing new.
            var replay = false;
            try
            {
                Trace(ShowIO, LogSeverity.network, "R5065-09: VXCM ----> MELT:", ObjectDebugFormatter.ToDebugString(request));

                context.SetSignatures(request.Signatures); // this is important since a minter should not sign a block if any other party did not

                // Next is optional here: null means an inquiry that only reads the coin, while a
                // present key must be 32 bytes and turns the call into a consume.
                var brnext = ValidateBlockKey(request.Next, true);
                var consume = brnext != null;
                context.FlowName = consume ? "CONSUME" : "INQUIRE";

                // The same derivation as at mint time, so the client's minter token locates the
                // coin record.
                var coinkey = CoinComputations.GetCoinConsensusKey(SchemeURI, request.MinterToken);
                var coinfo = await Consensus.QueryCoin(coinkey);
                context.ReportMessage("M5077-09: COIN attachment found:\n" + ObjectDebugFormatter.ToDebugString(coinfo));

                byte[] bsender, vouchers, payload;
                // A receipted coin may be consumed again only for the same receiver block key,
                // which is treated as a replay; any other receiver means it was already spent. An
                // inquiry just reports it as consumed.
                if (coinfo is CoinReceipt ccoin)
                {
                    if (consume && !brnext.SequenceEqual(ccoin.ReceiverBlockKey)) { throw new ApplicationException("E5077-10: coin consumed."); }
                    bsender = ccoin.SenderBlockKey;
                    vouchers = ccoin.DigestOfVouchers;
                    payload = ccoin.Payload;
                    replay = true;
                    response.WasConsumed = true;
                }
                else if (coinfo is CoinInFlight icoin)
                {
                    // Consuming a coin still in flight requires the sender token stored at mint
                    // time; an inquiry skips this check.
                    if (consume && !request.SenderToken.SequenceEqual(icoin.SenderToken)) { throw new ApplicationException("E5077-09: coin invalid."); }
                    vouchers = icoin.DigestOfVouchers;
                    bsender = icoin.SenderBlockKey;
                    payload = icoin.Payload;
                }
                else { throw new ApplicationException("E5077-08: invalid COIN."); }

                if (consume)
                {
                    // The account must have signed the receiver block that takes in the coin.
                    if (!context.VerifyAccountSignature(brnext)) { throw new ApplicationException("E5077-15: account signature missing."); }

                    // The receiving account must be registered, also on a replay.
                    var mcoint = await Consensus.QueryAccountState(context.AccountAnchor);
                    if (mcoint == null) { throw new ApplicationException("E2053-01: VXCM account not registered."); }

                    if (!replay)
                    {
                        // On first consumption the receipt is attached under the coin key before
                        // the receiving account's last block moves to the receiver block, both
                        // with the context timestamp.
                        var coincr = new CoinReceipt { SenderBlockKey = bsender, ReceiverBlockKey = brnext, DigestOfVouchers = vouchers, Payload = payload };
                        await Consensus.Attach(coinkey, coincr, context.Timestamp);
                        mcoint.LastBlockKey = brnext;
                        await Consensus.Attach(context.AccountAnchor, mcoint, context.Timestamp);
                        response.WasConsumed = true;
                    }

                    // The transition signature covers the receiver block key together with the
                    // vouchers digest and is produced again on a replay.
                    response.Signatures = new List<Signature> { context.ComputeMinterSignature(brnext, SignatureKind.MinterTransition, vouchers) };          
                }

                // Inquiry and consume both return the coin's sender block key, vouchers digest and
                // payload.
                response.DigestOfVouchers = vouchers;
                response.SenderBlockKey = bsender;
                response.Payload = payload;

                Trace(ShowIO, LogSeverity.network, "R5065-09: VXCM <---- MELT" + (consume ? " (consume)" : " (inquiry)") + (replay ? " (replay)" : "") + ":", ObjectDebugFormatter.ToDebugString(response));
            }
            catch (Exception x) { context.SetFailed(x); throw x.PreserveStackTrace(); }
        }

        #endregion //override

        #region  helpers

        /// <summary>
        /// Creates a coin with information that is part of the minting.
        /// </summary>
        /// <param name="senderblockkey"> Sender TBS block-key.</param>
        /// <param name="sendertoken"> Sender token.</param>
        /// <param name="payload"> The payload.</param>
        /// <param name="digestofvouchers"> The digest of TBS voucher-keys.</param>
        /// <returns> A <see cref="MinterCoinInfo"/>.</returns>
        private MinterCoinInfo CoinCreate(byte[] senderblockkey, byte[] sendertoken, byte[] payload, byte[] digestofvouchers)
        {
            // Each coin gets a fresh random token, so two mints from the same block data still
            // produce different coin keys.
            var mintertoken = SecurityConverter.CreateRandomBytes(MinterTokenLength); // create a random minter-token
            var coinkey = CoinComputations.GetCoinConsensusKey(SchemeURI, mintertoken); // compute coin consensus key from scheme and minter token
            // The sender block key and sender token are kept so that a later melt can match the
            // sender token and report the sender block.
            var cif = new CoinInFlight { SenderBlockKey = senderblockkey, SenderToken = sendertoken, MinterToken = mintertoken, DigestOfVouchers = digestofvouchers, Payload = payload };
            return new MinterCoinInfo { CIF = cif, CoinConsensusKey = coinkey };
        }

        /// <summary>
        /// Registers this minter with the scheme, then polls for its group membership until it is
        /// found or the registration timeout elapses.
        /// </summary>
        private async Task InitializeGroupMembershipCertificate(CubeConsensusSystem consensus)
        {
            ServiceMembership membership = null;
            // One delay task bounds all attempts together; the loop checks it only between
            // attempts, so an awaited call in progress is not cut short.
            var timeout = Task.Delay(ServiceRegistrationTimeout);
            bool registered = false;
            int retry = 0;
            while (!timeout.IsCompleted)
            {
                // Registration is attempted only while retry is 0: a failed attempt waits one
                // second and raises retry to 1, so later passes only poll membership.
                if (retry == 0 && !registered)
                {
                    Trace(true, "M5081-17: VX minter service-registration ...");
                    try { await this.Scheme.RegisterService(this.Credential, ServiceKind.minter); }
                    catch (Exception x) { Warning(true, "W5085-12: VX minter service registration failed:", x); await Task.Delay(1000); retry++; continue; }
                    registered = true;
                }
                try
                {
                    // A null membership means not yet available; the loop waits one second and
                    // polls again.
                    membership = await consensus.QueryServiceMembership();
                    if (membership != null) { break; }
                    Trace(true, LogSeverity.warning, "M5085-06: VX minter GMC not found, delay ...");
                    await Task.Delay(1000);
                }
                catch (MembershipException x) { Trace(true, LogSeverity.warning, "W5081-18: VX minter GMC acquisition failed: " + x.Message, x); if (1 == retry) { throw; } }
                retry++;
            };

            // Reached when the timeout elapses with no membership found.
            if (membership == null) { throw new MembershipException("E5085-10: VX minter " + GetKeyID20() + " service-registration unsuccessful."); }

            Trace(true, "M5081-10: VX minter GMC acquired.", ObjectDebugFormatter.ToDebugString(membership));
        }

        /// <summary>
        /// Queries the anchor key for the most recently attached key.
        /// </summary>
        /// <param name="anchorkey"> The anchor key.</param>
        /// <param name="contenttype"> The content-type.</param>
        /// <returns> The content (hash) key.</returns>
        private async Task<byte[]> QueryMostRecentlyAttached(byte[] anchorkey, string contenttype)
        {
            // Queries backwards through attachments of the given content type at index ".", the
            // index AttachMostRecentKey writes.
            var qparam = new QueryParameters { Direction = QueryDirection.Backward, ContentType = contenttype, ContentIndex = ".", };
            AttachResult found = null;
            // Pages backwards until an accepted attachment is found or a page comes back empty or
            // null.
            while (found == null)
            {
                var qreq = new QueryRequest { AnchorKey = anchorkey, Parameters = qparam };
                var attachments = (await Repository.Query(qreq)).Attachments;
                if (attachments == null || !attachments.Any()) { break; }

                foreach (var ar in attachments)
                {
                    // Before moves to each result's update time, so the next query continues below
                    // the entries already seen.
                    qparam.Before = ar.UpdateTime;
                    if (IsValidAnchorRegistration(anchorkey, ar)) { found = ar; break; }
                }
            }

            // Null when no attachment was accepted.
            return found?.ContentKey;
        }

        private async Task AttachMostRecentKey(byte[] anchorkey, byte[] blockkey, string contenttype)
        {
            // A missing block key raises an ApplicationException through Check instead of
            // attaching an empty content key.
            Check(blockkey != null, "E5064-11: block-key required.");
            // Written at index ".", so QueryMostRecentlyAttached finds this key as the most recent
            // entry for the anchor.
            var attach = new AttachParameters { ActionCode = AttachAction.Attach, ContentType = contenttype, ContentKey = blockkey, Index = "." };
            await Repository.Attach(anchorkey, new[] { attach });
            Trace(ShowAttach, "M5065-19: VXCM attach " + DigestFormatter.To20String(anchorkey) + ": " + DigestFormatter.To20String(blockkey) + " (" + contenttype + ")");
        }

        /// <summary>
        /// Validates TBS block-key value.
        /// </summary>
        /// <param name="blockkey"> The TBS block-key.</param>
        /// <returns> True if valid, otherwise false.</returns>
        private bool IsValidBlockKey(byte[] blockkey) { return blockkey != null && 32 == blockkey.Length; }

        /// <summary>
        /// Validates TBS block-key value.
        /// </summary>
        /// <param name="argument">          The TBS block-key.</param>
        /// <param name="canbenull">         Whether a missing block-key is accepted.</param>
        /// <returns> The validated block-key.</returns>
        private byte[] ValidateBlockKey(byte[] argument, bool canbenull = false)
        {
            // Null passes only when the caller allows it; null or any length other than 32 bytes
            // otherwise raises an ArgumentException.
            if (argument == null && canbenull) { return null; }
            if (!IsValidBlockKey(argument)) { throw new ArgumentException("E5062-34: invalid block-key."); }
            return argument;
        }

        /// <summary>
        /// Validates an anchor registration attachment.
        /// </summary>
        /// <param name="anchorkey">         The anchor key.</param>
        /// <param name="attachment">        The attachment.</param>
        /// <returns> True if valid, otherwise false.</returns>
        private bool IsValidAnchorRegistration(byte[] anchorkey, AttachResult attachment)
        {
            Warning(true, "W5062-18: TODO: @IsValidAnchorRegistration?", ObjectDebugFormatter.ToDebugString(attachment));
            return true;
        }

        /// <summary>
        /// Two keys are equal when ByteArrayComparer.CompareS reports 0.
        /// </summary>
        private bool AreEqual(byte[] a, byte[] b) { return ByteArrayComparer.CompareS(a, b) == 0; }

        /// <summary>
        /// Converts the credential data to a key identifier and resolves it through the scheme;
        /// mint passes this to BlockSignatureValidator.
        /// </summary>
        private async Task<ICredential> CredentialLookup(CredentialData argument)
        {
            var kid = SecurityConverter.GetKeyIdentifier(argument);
            return await this.Scheme.LookupCredential(kid);
        }

        /// <summary>
        /// Gets a credential used for credential metadata signing.
        /// </summary>
        /// <param name="cdata">    The credential.</param>
        /// <param name="account"> The account credential.</param>
        /// <returns> A <see cref="ICredential"/>.</returns>
        private ICredential GetSignerCredential(CredentialData cdata, ICredential account)
        {
            // Checked in order: this service's credential, then the account's, then a scheme
            // lookup for a subject key identifier, and finally a credential built directly from
            // the data.
            if (SecurityConverter.Match(this.Credential, cdata)) { return this.Credential; }
            if (SecurityConverter.Match(account, cdata)) { return account; }
            // This overload returns a credential directly, so it waits on the asynchronous scheme
            // lookup.
            if (cdata is SubjectKeyIdentifierData skid) { return Scheme.LookupCredential(skid.KeyIdentifier).Result; }
            return SecurityConverter.GetCredential(cdata);
        }

        /// <summary>
        /// Gets a credential from the username associated with a principal.
        /// </summary>
        /// <param name="username"> Name of the user.</param>
        /// <returns> A <see cref="ICredential"/>.</returns>
        private async Task<ICredential> GetSignerCredential(string username)
        {
            // The key identifier is the Base32 text after the first '/'; a name without a slash is
            // rejected, and any segments after the second are ignored.
            var tokens = username.Split('/');
            if (tokens.Length < 2) { throw new ArgumentException("E5078-11: username with key-identifier required."); }

            if (!Base32Encoding.TryGetBytes(tokens[1], out var kid)) { throw new ArgumentException("E5078-12: username key-identifier malformed."); }

            return await this.Scheme.LookupCredential(kid);
        }

        /// <summary>
        /// Pairs a coin in flight with the consensus key it is attached under, so mint can attach
        /// the coin and return its token from one value.
        /// </summary>
        private class MinterCoinInfo
        {
            public CoinInFlight CIF;
            public byte[] CoinConsensusKey;
        }

        #endregion //helpers
    } // class
} // namespace
