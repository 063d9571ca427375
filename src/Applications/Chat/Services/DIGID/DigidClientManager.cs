/*
 * Keeps one client credential per user name as an event-driven state machine. It first tries a
 * locally stored credential; failing that, it reads an encrypted service-data record from the
 * "scm" endpoint and opens it, asking for a password if needed. It can also request a new
 * certificate from the "ca" endpoint and store the result back in the SCM. Public methods queue
 * events and return their tasks, and handlers either complete an event at once or park it in a
 * waiter queue that OnEnterState completes when a fitting state is entered. Slow work runs
 * asynchronously and reports back only by queuing further events, and the user's own domain
 * manifest is fetched once and cached.
 */
using DORLERIA;
using DORLERIA.Manifest;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using Common;
using Common.Stateful;
using Communication.Server.DIGID.Messages;
using Applications.Chat.Converters;
using Applications.Chat.Data;
using Applications.Chat.Data.DIGID;
using Applications.Chat.Diagnostics;
using Security.Interfaces.Passwords;
using Security.Context;
using Security.OAuth;

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace Applications.Chat.Services.DIGID;

/// <summary>
/// Instances come only from GetEntry because the constructor is private, and nothing in this class
/// removes an entry from the static map once added.
/// </summary>
public class DigidClientManager : StatefulObject
{
    // Map of active manager instances, keyed by account, stateful, per account.
    static readonly Dictionary<string, DigidClientManager> _map = new Dictionary<string, DigidClientManager>();

    // Waiting for status results.
    readonly WaitableEventQueue<GetStatusEvent> _statuswaiters = new WaitableEventQueue<GetStatusEvent>();

    // Waiting for a password to become available.
    readonly WaitableEventQueue<SetPasswordEvent> _passwordwaiters = new WaitableEventQueue<SetPasswordEvent>();

    // Waiting for a certificate to become available.
    readonly WaitableEventQueue<SetupCredentialEvent> _certificatewaiters = new WaitableEventQueue<SetupCredentialEvent>();

    // Map of available service bindings endpoints.
    readonly Dictionary<string, HandshakeServiceBinding> _servicebindings = new Dictionary<string, HandshakeServiceBinding>();

    // Current credential source.
    CredentialSource _credentialsource;

    // Current security context.
    ISecurityContext _security;

    // Password to decrypt the service data.
    IPasswordHandle _password;

    // Hosting domain's publication manifest.
    IPublicationManifest _domainmanifest;

    // Waiting for a manifest to be available.
    readonly WaitableEventQueue<GetManifestEvent> _manifestwaiters = new WaitableEventQueue<GetManifestEvent>();

    // True if a request is active.
    bool _manifestwaiting;

    /// <summary>
    /// Fixed service name given to the SCM client and placed in the service-name extension of
    /// certificate requests.
    /// </summary>
    public string ApplicationService
        => "catchat";

    public string UserName { get; }

    private IAONProtectionService Protection { get; }

    private ISecurityContext Credential
        => _security;

    /// <summary>
    /// Null when the protection service does not implement ISecurityTransfer; ScmCredentialWrite
    /// calls Export on it.
    /// </summary>
    private ISecurityTransfer SecurityTransfer
        => Protection as ISecurityTransfer;

    public IRepositoryLocator HomeRepository { get; set; }

    /// <summary>
    /// Fixed record key used for every SCM read and write, so one user has at most one hosted
    /// record for this service.
    /// </summary>
    public string ItemKey
        => "dorleria:4656:main";

    public string RecoveryCode { get; set; }

    /// <summary>
    /// True as declared, so a hosted credential that opens always passes through InstallCredential
    /// before Ready.
    /// </summary>
    public bool ShouldInstallCredential { get; } = true;

    /// <summary>
    /// Read only by InstallCredentialWork when saving; TryOpenLocalCredential sets its own store
    /// flags per attempt.
    /// </summary>
    public bool UseStore { get; set; }

    public bool UseMachineStore { get; set; }

    private DigidClientManager(string username, IAONProtectionService protection)
    {
        // Both arguments are required; GetEntry reaches this only when it creates a new manager.
        UserName = username ?? throw new ArgumentNullException(nameof(username));
        Protection = protection ?? throw new ArgumentNullException(nameof(protection));

        // Event handlers.
        AddHandler<GetStatusEvent>(ProcessGetStatus);
        // Each event type gets one handler, and all state changes happen inside these handlers or
        // in OnEnterState.
        AddHandler<ScmStatusEvent>(ProcessScmStatus);
        AddHandler<ScmTryOpenEvent>(ProcessScmTryOpen);
        AddHandler<InvalidateStateEvent>(ProcessInvalidateState);
        AddHandler<SetPasswordEvent>(ProcessSetPassword);
        AddHandler<GetCredentialEvent>(ProcessGetCredential);
        AddHandler<SetupCredentialEvent>(ProcessSetupCredential);
        AddHandler<CredentialInstalledEvent>(ProcessCredentialInstalled);
        AddHandler<ReceiveManifestEvent>(ProcessReceiveManifest);
        AddHandler<GetManifestEvent>(ProcessGetManifest);
        AddHandler<CaResultEvent>(ProcessCaResult);
        AddHandler<ResetEvent>(ProcessReset);
        AddHandler<ErrorEvent>(ProcessError);
    }

    #region Diagnostics

    protected override bool ShowEvents
        => ClassTrace.IsTraceEnabled(typeof(DigidClientEventsTraceFlag));

    protected bool Verbose
        => ClassTrace.IsTraceEnabled(typeof(DigidClientVerboseTraceFlag));

    #endregion

    #region Internals

    /// <summary>
    /// Returns the shared manager for a user name; protection is used only when a new manager is
    /// created and is ignored for an existing one.
    /// </summary>
    public static DigidClientManager GetEntry(string username, IAONProtectionService protection, bool createif = true)
    {
        if (string.IsNullOrWhiteSpace(username))
            throw new ArgumentException("E4811-09: username parameter required.");
        DigidClientManager result;
        lock (_map)
        {
            // The non-short-circuit '&' still runs TryGetValue, which fills result. A manager is
            // created only when none exists and createif is true, so with createif false an
            // unknown name returns null.
            if (!_map.TryGetValue(username, out result) & createif)
            {
                result = new DigidClientManager(username, protection);
                _map.Add(username, result);
            }
        }
        return result;
    }

    /// <summary>
    /// Looks up a registered service binding by name. It throws when the name is unknown unless
    /// nothrow is set, in which case it returns null.
    /// </summary>
    public string GetServiceEndpoint(string sep, bool nothrow = false)
    {
        string result = null;
        lock (_servicebindings)
        {
            if (_servicebindings.TryGetValue(sep, out var binding))
                result = binding.endpoint;
        }
        if (result is null & !nothrow)
            throw new ApplicationException("E4669-01: service " + sep.Quote() + " endpoint not found.");
        return result;
    }

    public void RegisterServiceEndpoint(HandshakeServiceBinding argument)
    {
        lock (_servicebindings)
        {
            // A later registration for the same service name replaces the earlier binding.
            _servicebindings[argument.service] = argument;
            Trace(true, "M4679-04: service endpoint: " + argument.service.PadRight(16) + " -> " + argument.endpoint);
        }
    }

    #region Public Interface

    /// <summary>
    /// Runs the status step first so that local, SCM or install work has a chance to reach Ready.
    /// The credential event then succeeds only in Ready, and any other resulting state surfaces as
    /// an InvalidOperationException.
    /// </summary>
    public async Task<ISecurityContext> GetCredential()
    {
        await GetStatus(default);
        return await QueueEvent(new GetCredentialEvent()).Task;
    }

    /// <summary>
    /// With reset true, a Failed manager retries from the local-store step instead of throwing.
    /// </summary>
    public Task<DigidStatusResult> GetStatus(bool reset = false)
    {
        return QueueEvent(new GetStatusEvent(reset)).Task;
    }

    /// <summary>
    /// A null or own-user domain name uses the cached manifest, while any other name triggers a
    /// fresh fetch for that call alone.
    /// </summary>
    public Task<IPublicationManifest> GetDomainManifest(string domainname=null)
    {
        return QueueEvent(new GetManifestEvent(domainname)).Task;
    }

    // Retrieves a promotion voucher code to register an account.
    public async Task<string> GetPromotionVoucherCode(IRepositoryLocator locator = null)
    {
        var qs = new NameValueCollection();
        // An explicit locator wins, otherwise HomeRepository; the method throws when neither is
        // set.
        locator = locator ?? HomeRepository;
        if (locator == null)
            throw new ArgumentException("E4996-15: repository specification required.");

        // Requires the manager to reach Ready, because the certificate hash goes into the query
        // and the private key decrypts the reply.
        var security = await GetCredential();

        // Each call builds its own handler and cookie container, so cookies do not carry over
        // between voucher requests.
        var handler = new HttpClientHandler();
        handler.CookieContainer = new CookieContainer();
        handler.UseCookies = true;

        var location = GetServiceEndpoint("ca", false);
        qs["domain"] = UserName;
        qs["kind"] = "voucher-code";
        qs["certhash"] = security.GetCertHashString();
        qs["repo"] = locator.Location;
        // Example: with kind "voucher-code" the request becomes the ca endpoint followed by '?'
        // and the encoded domain, kind, certhash and repo pairs.
        location = location + "?" + UriConverter.EncodeQueryString(qs);

        Trace(this.Verbose, "M4997-01: repository " + locator.Location.Quote() + " promotion voucher request ...", location);

        byte[] content = null;
        using (var client = new HttpClient(handler))
        {
            var response = await client.GetAsync(location);
            // On a 403 Forbidden, we cannot proceed.
            if (!response.IsSuccessStatusCode)
            {
                // A 403 is turned into an ApplicationException carrying the response body when
                // there is one, or the status code otherwise.
                if(response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    var message = await response.Content.ReadAsStringAsync();
                    Warning(true, "E4997-04: promotion voucher (" + locator.Location + ", " + this.UserName + ") unavailable.", qs.ToDebugString());
                    message = string.IsNullOrWhiteSpace(message) ? "E4997-04: promotion voucher request status " + response.StatusCode.ToString() + "."
                                                    : "E4997-04: promotion voucher request failed:\n- " + message;
                    throw new ApplicationException(message);
                }
                // Any other failure status throws HttpRequestException here.
                response.EnsureSuccessStatusCode();
            }
            content = await response.Content.ReadAsByteArrayAsync();
        }

        // Decrypt voucher.
        EnvelopedCms envcms = new EnvelopedCms();
        // The reply is a CMS enveloped message addressed to the credential's certificate. Decrypt
        // looks up the matching recipient in the given collection and throws if none matches, and
        // the decrypted bytes are read as UTF-8 text.
        envcms.Decode(content);
        envcms.Decrypt(security.GetX509CertificateCollection());
        string voucher = Encoding.UTF8.GetString(envcms.ContentInfo.Content);
        Trace(true, "M4997-01: promotion voucher recevied.");
        return voucher;
    }

    /// <summary>
    /// Sets up a credential given a certificate signing authority.
    /// 
    /// Retrieves a certificate from the authority and wraps up the private key and certificate chain next to the resulting security context. If setting up the security context fails we do not return the
    /// key and certificate.
    /// </summary>
    public async Task<DigidStatusResult> SetupCredential()
    {
        // The setup event completes when the certificate request ends, either with CaResult or
        // with an error. The status call then waits until the re-read of the SCM reaches a
        // status-bearing state.
        await QueueEvent(new SetupCredentialEvent()).Task;
        return await GetStatus(false);
    }

    /// <summary>
    /// Valid only in PasswordRequired, where it retries the open, or in Unavailable, where it
    /// stores the password for a later export. Any other state makes the task fail.
    /// </summary>
    public Task<DigidStatusResult> SetPassword(IPasswordHandle password)
    {
        return QueueEvent(new SetPasswordEvent(password)).Task;
    }

    public Task Reset()
    {
        return QueueEvent(new ResetEvent()).Task;
    }

    /// <summary>
    /// Entry actions per state. Background work started here never changes state directly; it
    /// reports its outcome by queuing an event that a handler then acts on.
    /// </summary>
    protected override void OnEnterState(StateBase snew)
    {
        base.OnEnterState(snew);

        // Returning to Initial drops the password, so after a reset the next open uses no password
        // until one is set again.
        if(snew is Initial)
        {
            _password = default;
            _credentialsource = CredentialSource.None;
            _security = default;
        }
        else if (snew is ScmRead)
        {
            // The SCM read runs asynchronously. A fault becomes an ScmStatusEvent with an error,
            // and a result (null when no record exists) becomes an ScmStatusEvent with data.
            ScmTryRead().ContinueWith
            (
                (t) =>
                {
                    Exception error = t.Exception;
                    if (error != null)
                    {
                        error = error.PruneToSignificant();
                        Warning(true, "W4656-10: service credential acquisition error [" + error.GetType ().Name + "]: " + error.Message, error);
                        QueueEvent(new ScmStatusEvent(null, error));
                        return;
                    }
                    QueueEvent(new ScmStatusEvent(t.Result, null));
                }
            );
        }
        else if(snew is ScmDataFound)
        {
            // The open attempt is queued rather than run here, so it also happens when a new
            // password re-enters this state.
            QueueEvent(new ScmTryOpenEvent());
        }
        else if (snew is PasswordRequired)
        {
            // Password waiters see a result with IsPasswordRequired still true, which means the
            // password just given did not open the data.
            CompletePasswordWaiters ();
        }
        else if(snew is CaCertReq)
        {
            // Success queues CaResultEvent, and any fault queues ErrorEvent, which ProcessError
            // maps back to Unavailable while still in CaCertReq.
            TryCreateHostedCredential().ContinueWith
            (
                t =>
                {
                    var error = t.Exception;
                    if(error != null)
                    {
                        QueueEvent(new ErrorEvent(error));
                        return;
                    }
                    QueueEvent(new CaResultEvent());
                }
            );
        }
        else if(snew is InstallCredential)
        {
            // Saving to the store runs on a pool thread; it finishes by queuing either
            // CredentialInstalledEvent or ErrorEvent.
            Task.Factory.StartNew(() => InstallCredentialWork ());
        }
        else if(snew is Ready)
        {
            CompletePasswordWaiters ();
        }
        else if(snew is Failed failed)
        {
            // Only status and password waiters fail here; certificate and manifest waiters are
            // completed by their own handlers.
            FailAllWaiters (failed.Error);
        }

        // Unavailable, PasswordRequired and Ready derive from StatusAvailable, so entering any of
        // them releases every parked status request with a freshly built result.
        if (snew is StatusAvailable)
        {
            CompleteStatusWaiters();
        }
    }

    /// <summary>
    /// Completing with an error and no result setter makes every parked task of these two queues
    /// fault.
    /// </summary>
    private void FailAllWaiters ( Exception error )
    {
        _statuswaiters.Complete(error, null);
        _passwordwaiters.Complete(error, null);
    }

    private void CompleteStatusWaiters()
    {
        _statuswaiters.Complete(null, e => e.Result = this.BuildStatusResult());
    }

    private void CompletePasswordWaiters ( )
    {
        _passwordwaiters.Complete(null, e => e.Result = this.BuildStatusResult());
    }

    ////////////////////////////////////////////////////////////////////////////////
    // Event Processing

    private void ProcessGetStatus(GetStatusEvent e)
    {
        var queued = false;
        Exception error = default;
        try
        { 
            // A fresh start happens from Initial or Unavailable, or from Failed only when reset
            // was asked for. A local credential found in a store skips the SCM entirely.
            if ((this.State is Initial) || (this.State is Unavailable) || (this.State is Failed && e.Reset))
            {
                // See if we can find a locally available version. If we already find it, we need
                // not interact with the SCM at all.
                if(!TryOpenLocalCredential())
                    SetState(new ScmRead());
                else
                    SetState(new Ready());
            }

            // Only the SCM read phase parks the request, and queued records whether the queue took
            // the event. In ScmDataFound, CaCertReq, InstallCredential or Failed without reset the
            // request fails instead.
            if (this.State is ScmRead)
            {
                queued = _statuswaiters.Enqueue(e);
            }
            else if (this.State is StatusAvailable)
            {
                e.Result = this.BuildStatusResult();
            }
            else
                throw new InvalidOperationException("E4656-12: status unavailable in state [" + this.State + "].");
        }
        catch(Exception x)
        {
            error = x;
        }
        // Events that were not parked are completed here, with the caught error or null.
        if (!queued)
            e.Complete(error);
    }

    private void ProcessGetManifest(GetManifestEvent e)
    {
        var queued = false;
        Exception error = default;
        try
        {
            // Another domain than the user's own is fetched for this request alone; only the
            // user's own domain manifest is cached and shared.
            if (e.Parameters != null && e.Parameters != this.UserName)
            {
                // A foreign-domain fetch is completed by ProcessReceiveManifest through its
                // trigger, so it is marked queued without entering the waiter queue.
                GetManifestWork(e);
                queued = true;
            }
            else if (_domainmanifest == null)
            {
                // The flag lets only the first own-domain request start a fetch; later requests
                // arriving before the reply just wait in the queue.
                if (!_manifestwaiting)
                {
                    _manifestwaiting = true;
                    GetManifestWork(e);
                }
                // The first request is enqueued as well, so it gets its result together with the
                // others when the reply arrives.
                queued = _manifestwaiters.Enqueue(e);
            }
            else
                e.Result = _domainmanifest;
        }
        catch (Exception x)
        {
            error = x;
        }
        if (!queued)
            e.Complete(error);
    }

    private void ProcessReceiveManifest(ReceiveManifestEvent e)
    {
        var error = default(Exception);
        // Another domain's manifest goes to its own request only, with its fetch error.
        if (e.Trigger.Parameters != null && e.Trigger.Parameters != this.UserName)
        {
            e.Trigger.Complete(e.Error);
            return;
        }
        // Clearing the flag lets a later request start a new fetch when this one brought no
        // manifest.
        if (_manifestwaiting)
            _manifestwaiting = false;
        IPublicationManifest manifest = e.Manifest;
        if (manifest != null)
        {
            _domainmanifest = manifest;
        }
        else
        {
            // A missing manifest fails all waiters, and nothing is cached, so the next request
            // fetches again.
            error = error ?? new ApplicationException("E4995-23: domain manifest not received.");
        }
        // On success every waiter receives the same cached instance, which later calls also get
        // directly.
        _manifestwaiters.Complete(error, (u) => u.Result = this._domainmanifest);
    }

    /// <summary>
    /// Reports that arrive outside ScmRead, for example after a reset, are ignored.
    /// </summary>
    private void ProcessScmStatus(ScmStatusEvent e)
    {
        if (this.State is ScmRead)
        {
            byte[] data = e.ServiceData;
            // Data wins over an error. An error leads to Failed, and neither data nor error means
            // the record does not exist, which leads to Unavailable.
            if (data != null)
            {
                SetState(new ScmDataFound(data));
                return;
            }
            var error = e.Error;
            if (error != null)
            {
                SetState(new Failed(error));
                return;
            }
            SetState(new Unavailable());
        }
    }

    private void ProcessScmTryOpen(ScmTryOpenEvent e)
    {
        if (this.State is ScmDataFound found)
        {
            // Any failure to open, not only a wrong password, leads to PasswordRequired; the found
            // data is kept there for a retry.
            if(this.TryOpenHostedCredential(found.ServiceData))
            {
                if (this.ShouldInstallCredential)
                    SetState(new InstallCredential());
                else
                    SetState(new Ready());
            }
            else
            {
                SetState(new PasswordRequired(found));
            }
        }
        else
            ReportUnhandledEvent(e);
    }

    private void ProcessInvalidateState(InvalidateStateEvent e)
    {
        SetState(new Initial());
    }

    private void ProcessSetPassword(SetPasswordEvent e)
    {
        var queued = false;
        Exception error = default;

        try
        {
            // If we need one, the password replaces the SCM data we found.
            if (this.State is PasswordRequired required)
            {
                // PasswordRequired is built only from ScmDataFound in this class, so the else
                // branch guards against other predecessors.
                if (required.Previous is ScmDataFound data)
                {
                    _password = e.Password;
                    // Re-entering the stored ScmDataFound queues a new open attempt with the new
                    // password. The waiter is released when PasswordRequired or Ready is entered
                    // next.
                    this.SetState(data); // Retrigger open / install attempt.
                    queued = _passwordwaiters.Enqueue(e);
                }
                else
                    throw new InvalidOperationException("E4661-17: can not use password in state [" + this.State + "].");
            }
            else if (this.State is Unavailable)
            {
                // In Unavailable the password is only kept, for use as the export password when
                // setup later writes a new credential to the SCM.
                Trace(true, "M4680-09: password was set.");
                _password = e.Password;
                e.Result = BuildStatusResult();
            }
            else
                throw new InvalidOperationException("E4661-16: can not set password in state [" + this.State + "].");
        }
        catch(Exception x)
        {
            error = x;
        }

        if (!queued)
            e.Complete(error);
    }

    private void ProcessGetCredential(GetCredentialEvent e)
    {
        Exception error = default;

        try 
        {
            // The credential is handed out only in Ready, even though it may already be set in
            // InstallCredential.
            if (this.State is Ready)
                e.Result = this.Credential;
            else
                throw new InvalidOperationException("E4661-18: credential unavailable in state [" + this.State + "].");
        }
        catch(Exception x)
        {
            error = x;
        }

        e.Complete(error);
    }

    private void ProcessSetupCredential(SetupCredentialEvent e)
    {
        var queued = false;
        Exception error = default;
        try
        {
            if (this.State is Unavailable)
            {
                // The waiter is parked before the state change, because entering CaCertReq starts
                // the work whose result completes this queue.
                queued = _certificatewaiters.Enqueue(e);
                SetState(new CaCertReq());
            }
            else
                throw new InvalidOperationException("E4679-07: cannot request certificate in state [" + this.State + "].");
        }
        catch(Exception x)
        {
            error = x;
        }
        if (!queued)
            e.Complete(error);
    }

    private void ProcessCredentialInstalled(CredentialInstalledEvent e)
    {
        if (this.State is InstallCredential)
            SetState(new Ready());
        else
            ReportUnhandledEvent(e);
    }

    private void ProcessCaResult(CaResultEvent e)
    {
        // Certificate waiters are released before the state check, so they also complete when a
        // reset moved the manager on meanwhile.
        _certificatewaiters.Complete(null, null);

        // Success re-reads the SCM, which now holds the record just written, and that read then
        // leads through the normal open path.
        if (this.State is CaCertReq)
            SetState(new ScmRead());
        else
            ReportUnhandledEvent(e);
    }

    private void ProcessReset(ResetEvent e)
    {
        // Reset from any state clears credential and password; waiters parked in other queues are
        // not completed by it.
        if (this.State is not Initial )
        {
            SetState(new Initial());
        }
        e.Complete();
    }

    private void ProcessError(ErrorEvent e)
    {
        // A failed certificate request returns to Unavailable, so setup can be tried again.
        if (this.State is CaCertReq)
        {
            Warning(true, "W4679-10: certificate request failed:", e.Error);
            _certificatewaiters.Complete(e.Error, null);
            SetState(new Unavailable());
            return;
        }

        // An error of work that a reset left behind fails only that work's setup waiters; the
        // reset manager keeps its state.
        if (this.State is not InstallCredential)
        {
            _certificatewaiters.Complete(e.Error, null);
            ReportUnhandledEvent(e);
            return;
        }

        Warning(true, "W4924-08: client failed in state [" + this.State + "]: " + e.Error.Message, e.Error);
        // Only an installation failure puts the manager into Failed, and from there GetStatus with
        // reset starts over.
        SetState(new Failed(e.Error));
    }

    #endregion

    /// <summary>
    /// Stores the credential together with where it came from; a null credential throws and leaves
    /// the previous one in place.
    /// </summary>
    private void SetCredential(ISecurityContext security, CredentialSource source)
    {
        if (security != null)
        {
            _credentialsource = source;
            _security = security;
            Trace(true, "M4691-06: credential " + security.UserName.Quote() + " (" + source + ") assigned.");
            return;
        }
        throw new ArgumentNullException(nameof(security));
    }

    private void ClearCredential()
    {
        _credentialsource = CredentialSource.None;
        _security = default;
    }

    // Tries to create a hosted credential by obtaining a certificate via a certificate authority,
    // wrapping it up and storing it in he SCM.
    // The hosted credential should be finished up before the status expires.
    private async Task TryCreateHostedCredential()
    {
        var subject = new X500DistinguishedName("CN=" + UserName, X500DistinguishedNameFlags.UseUTF8Encoding);
        var sep = GetServiceEndpoint("ca");

        // Obtain token for dialing the Authority.
        var token = await AccessTokenManager.AcquireTokenAsync(this.BuildTokenRequest(sep));

        Trace(true, "M4687-06: client creating RSA key for " + this.UserName.Quote() + " ...");

        // A fresh 3072-bit RSA key is generated for every request and disposed when this method
        // ends.
        using (var key = new RSACryptoServiceProvider(3072))
        {
            using (var client = new P4671AuthorityClient())
            {
                var request = new DigidCertificateRequest();
                request.PrivateKey = key;
                request.UserName = UserName;
                request.AccessToken = token.access_token;
                request.AuthorityLocation = GetServiceEndpoint("ca");
                // The request names this application's service and, when HomeRepository is set,
                // the home repository as well.
                request = request.WithExtension(DigidCertificateRequestAttribute.CreateServiceNames(ApplicationService));
                if (HomeRepository != null)
                    request = request.WithRepository(this.HomeRepository.Location);

                // Execute returns the issued certificate collection, which is opened as a security
                // context and exported to the SCM.
                var certcol = await request.Execute();

                // Now that we have the certificate, we can transmit the service data item.
                Trace(true, "M4680-08: credential " + this.UserName.Quote() + " open ...", certcol.ToDebugString());
                var security = Protection.OpenCredential(certcol);

                // The export uses the current password, so any password set in Unavailable
                // protects the stored record.
                await this.ScmCredentialWrite(security);
            }
        }
    }

    /// <summary>
    /// Builds a chain from the collection and checks that its first element has the expected
    /// subject, returning the built chain.
    /// </summary>
    private X509Certificate2Collection ValidateCertificateIssued(X509Certificate2Collection certcol, X500DistinguishedName subject)
    {
        IChainValidator validator = X509ValidatorFactory.CreateChainValidator(certcol);
        validator.Build();
        X509Certificate2[] chain = validator.CertificateChain;
        // First throws InvalidOperationException if the built chain is empty.
        X509Certificate2 leaf = chain.First();
        // Example: for user name "alice" the subject formats as "CN=alice", and any other leaf
        // subject throws.
        if (leaf.Subject != subject.Format(false))
        {
            throw new ApplicationException("E4812-08: certificate subject mismatch.");
        }
        Trace(true, "M4707-13: credential certificate list: " + chain.Select(c => c.Subject).ToSeparatorList(" <- "));

        return new X509Certificate2Collection(chain);
    }

    private async Task<ICredentialStoreClient> ScmOpen()
    {
        // An unregistered scm endpoint throws here, before and outside the warning below.
        var sep = GetServiceEndpoint("scm");
        ICredentialStoreClient ret;

        try
        {
            // Request the token.
            var token = await AccessTokenManager.AcquireTokenAsync(this.BuildTokenRequest(sep));

            ret = new P4653CredentialStoreClient();
            ret.AccessToken = token.access_token;
            ret.ServiceName = ApplicationService;
            ret.Location = new Uri(sep);
        }
        catch(Exception x)
        {
            x = x.PruneToSignificant();
            Warning(true, "W4799-06: SCM open " + sep.Quote() + " failed: " + x.Message);
            // The pruned exception is rethrown with its stack kept, so ScmTryRead's caller sees it
            // as an SCM read error.
            throw x.PreserveStackTrace();
        }

        return ret;
    }

    private async Task ScmCredentialWrite(ISecurityContext security)
    {
        // Export the service data of the given credential.
        var parms = new SecurityExportParameters
        {
            UserName = this.UserName,
            Password = this._password
        };
        // Turns the opened credential into service data bytes protected by the user name and
        // password.
        var servicedata = await SecurityTransfer.Export(security, parms);

        Trace(true, "M4680-08: write credential " + security.UserName.Quote() + " to SCM ...");
        await ScmWrite(servicedata);
    }

    private async Task ScmWrite(byte[] servicedata)
    {
        // A new client with a fresh token is opened and disposed for each write.
        var client = await ScmOpen();
        using (client)
        {
            await client.WriteRecord(ItemKey, servicedata);
        }
        Trace(Verbose, "M4660-13: credential data to " + client.URI.Quote() + ".");
    }

    private async Task<byte[]> ScmTryRead()
    {
        byte[] ret;
        var client = await ScmOpen();
        using (client)
        {
            try
            {
                // A missing record surfaces as FileNotFoundException and is mapped to null, which
                // ProcessScmStatus treats as Unavailable. Other errors propagate and lead to
                // Failed.
                ret = await client.ReadRecord(ItemKey);
            }
            catch (FileNotFoundException)
            {
                ret = default;
            }
        }
        // Logs whether a record was found and at which client URI.
        Trace(Verbose, "M4656-08: credential " + (ret == null ? "not found" : "available") + " at " + client.URI.Quote() + ".");
        return ret;
    }

    private bool TryOpenHostedCredential(byte[] servicedata)
    {
        var ret = false;
        ISecurityContext security;
        var parms = new CredentialParameters();
        // The service data is opened as PKCS#12 content with the current password, which is null
        // until one is set.
        parms.Pkcs12Content = servicedata;
        parms.Password = this._password;
        try
        {
            // Opening from service data, no store access.
            security = Protection.OpenCredential(parms);
            Trace(Verbose, "M4661-03: hosted credential " + security.UserName.Quote() + " was opened:", security.ToDebugString(), security.GetRepositoryURIs().ToSeparatorList("\n"));
            SetCredential(security, CredentialSource.SCM);
            ret = true; // We are done if we got a credential.
        }
        catch (Exception x) 
        {
            // Failures are only logged, and the false result drives the move to PasswordRequired.
            Warning(true, "E4661-02: @TryOpenHostedCredential failed: " + x.Message, x);
        }
        return ret;
    }

    private bool TryOpenLocalCredential()
    {
        var ret = false;

        try
        {
            var parms = new CredentialParameters();
            parms.Password = this._password;
            parms.Name = UserName;

            // Sources are tried in this order: user key store, local file, device key store. Each
            // action changes the same parms object before its attempt.
            var pmap = new List<(CredentialSource, Action)>();
            pmap.Add((CredentialSource.UserKeyStore, () => parms.UseStore = true));
            pmap.Add((CredentialSource.LocalFile, () => parms.UseStore = false));
            pmap.Add((CredentialSource.DeviceKeyStore, () => { parms.UseStore = true; parms.UseMachineStore = true; }));

            var errors = new List<Exception>();
            ISecurityContext security = default;
            var source = CredentialSource.None;

            // Exceptions are naturally recorded inside loop body.
            for (int i = 0; i < pmap.Count; ++i)
            {
                var p = pmap[i];
                source = p.Item1;
                // The source is assigned before the attempt, so after a successful break it names
                // the source that opened.
                p.Item2();

                try
                {
                    // Opening from the source. It may be available, it may not.
                    security = Protection.OpenCredential(parms);
                    break;
                }
                catch (Exception x)
                {
                    errors.Add(x.PruneToSignificant());
                }
            }

            // When every source failed, their pruned errors are gathered into one
            // AggregateException, which the outer catch logs before returning false.
            if (security == null)
                throw new AggregateException(errors);

            this.SetCredential(security, source);
            this.Trace(Verbose, "M4657-21: user " + this.UserName.Quote() + " local credential " + this.Credential.UserName.Quote() + " opened.");
            ret = true;
        }
        catch(Exception x)
        {
            x = x.PruneToSignificant();
            this.Warning(true, "E4656-03: local credential " + UserName.Quote() + " NOT available.", x);
            // Clearing here ensures that a failed local search leaves no credential from an
            // earlier run.
            this.ClearCredential();
        }
        return ret;
    }

    // Work method that installs the current credential in the local credential store.
    private void InstallCredentialWork()
    {
        var error = default(Exception);
        var parms = new CredentialParameters();
        try
        {
            // The saved copy goes to the store chosen by UseStore and UseMachineStore, under the
            // credential's common name.
            parms.UseStore = UseStore;
            parms.UseMachineStore = UseMachineStore;
            parms.Name = Credential.CommonName;
            parms.Password = _password;
            Protection.Save(this.Credential, parms);
            // Queued only after Save returns, so Ready is reached only once the credential is
            // stored.
            QueueEvent(new CredentialInstalledEvent());
        }
        catch (Exception x)
        {
            error = x.PruneToSignificant();
            // The unpruned exception becomes the Failed state's error, while the pruned one is
            // used only in the trace below.
            QueueEvent(new ErrorEvent(x));
        }
        finally
        {
            // The trace is written whether saving worked or not, at Info or Warning severity.
            Trace(true, error == null ? LogSeverity.Info : LogSeverity.Warning,
                "M4691-03: credential " + parms.Name.Quote() + " installation" + (error == null ? " successful." : " failed [" + error.GetType().Name + "]:"),
                parms.ToDebugString(), Credential.ToDebugString(), error);
        }
    }

    /// <summary>
    /// Fire-and-forget fetch: every error is caught and passed on through ReceiveManifestEvent,
    /// which is always queued, so waiters are never left hanging.
    /// </summary>
    private async void GetManifestWork(GetManifestEvent e)
    {
        var error = default(Exception);
        IPublicationManifest manifest = default;
        try
        {
            byte[] content;
            using (var client = new P4671AuthorityClient())
            {
                // A null parameter means the user's own domain.
                client.DomainName = e.Parameters ?? this.UserName;
                client.Location = new Uri(this.GetServiceEndpoint("ca"));
                content = await client.GetDomainManifest("manifest");
            }
            using (var d = new MemoryStream(content))
            {
                manifest = XmlManifestFactory.Read(d);
            }
            // The result is set on the triggering event before the reply is queued; own-domain
            // waiters are still completed from the cache.
            e.Result = manifest;
        }
        catch (Exception x)
        {
            error = x;
        }
        this.QueueEvent(new ReceiveManifestEvent(e, error, manifest));
    }

    ////////////////////////////////////////////////////////////////////////////////
    // Helpers

    /// <summary>
    /// Builds a <c>DigidStatusResult</c> instance from internal state.
    /// </summary>
    private DigidStatusResult BuildStatusResult()
    {
        // Builds a snapshot of the current state for status callers; it is called from handlers
        // and entry actions.
        var ret = new DigidStatusResult();
        ret.UserName = this.UserName;
        ret.IsCredentialAvailable = this.Credential != null;
        ret.IsPasswordRequired = this.State is PasswordRequired;
        // The nothrow flag lets a status be built before any ca endpoint is registered, in which
        // case ServiceURI is null.
        ret.ServiceURI = GetServiceEndpoint("ca", true);
        ret.Disposition = this.GetDispositionFromState(this.State);
        ret.CredentialSource = _credentialsource;

        var security = this.Credential;
        if(security != null)
        {
            ret.IsCredentialAvailable = true;
            ret.RepositoryURIs = new RepositoryList().WithLocations(security.GetRepositoryURIs());
            var chain = security.GetX509CertificateCollection();

            var chaincount = chain.Count;
            for (int i = 0; i < chaincount; i++)
            {
                // The certificate list is created only when the chain has entries. Each entry is
                // converted with its position and the chain length, for example index 0 of 3 for
                // the leaf.
                ret.Certificates = ret.Certificates ?? new CertificateList();
                ret.Certificates.WithCertificate(ChatCertificateConverter.GetCertificateStatusForChain(chain[i], i, chaincount));
            }
        }

        return ret;
    }

    /// <summary>
    /// Only Ready, PasswordRequired and Unavailable have their own disposition; every other state
    /// maps to Unspecified.
    /// </summary>
    private DigidDisposition GetDispositionFromState(StateBase state)
    {
        DigidDisposition ret;
        if (state is Ready)
            ret = DigidDisposition.Ready;
        else if (state is PasswordRequired)
            ret = DigidDisposition.Password;
        else if (state is Unavailable)
            ret = DigidDisposition.Unavailable;
        else
            ret = DigidDisposition.Unspecified;
        return ret;
    }

    /// <summary>
    /// Tokens are requested per user name and target endpoint, so the ca and scm endpoints get
    /// separate tokens.
    /// </summary>
    private TokenRequest BuildTokenRequest(string sep)
        => new TokenRequest ( ) { UserName = this.UserName, URI = sep };

    #endregion

    /// <summary>
    /// Marker base: entering a state derived from it releases status waiters.
    /// </summary>
    private abstract class StatusAvailable : StateBase
    {
        protected StatusAvailable() { }
    }

    /// <summary>
    /// SCM read in progress; status requests are parked here.
    /// </summary>
    private class ScmRead : StateBase { }

    /// <summary>
    /// Holds the record read from the SCM so that open attempts can repeat with a new password.
    /// </summary>
    private class ScmDataFound : StateBase
    {
        public byte[] ServiceData { get; }
        public ScmDataFound (byte[] serviceData)
        {
            this.ServiceData = serviceData;
        }
    }

    private class Unavailable : StatusAvailable { }

    /// <summary>
    /// Previous keeps the ScmDataFound state that SetPassword re-enters.
    /// </summary>
    private class PasswordRequired : StatusAvailable
    {
        public StateBase Previous { get; }
        public PasswordRequired ( StateBase previous )
        {
            this.Previous = previous;
        }
    }

    /// <summary>
    /// Certificate request and SCM write in progress.
    /// </summary>
    private class CaCertReq : StateBase { }

    /// <summary>
    /// Local store save in progress.
    /// </summary>
    private class InstallCredential : StateBase { }

    private class Ready : StatusAvailable { }

    /// <summary>
    /// Carries the error that fails status and password waiters on entry.
    /// </summary>
    private class Failed : StateBase
    {
        public Exception Error { get; }
        public Failed(Exception error)
        {
            this.Error = error;
        }
    }

    /// <summary>
    /// Reset asks a Failed manager to start over from the local-store step.
    /// </summary>
    private class GetStatusEvent : WaitableEventTaskBase<DigidStatusResult>
    {
        public bool Reset { get; }
        public GetStatusEvent(bool reset)
        {
            this.Reset = reset;
        }
    }

    /// <summary>
    /// The string parameter is the requested domain name, with null meaning the user's own domain.
    /// </summary>
    private class GetManifestEvent : WaitableEventTaskBase<string, IPublicationManifest>
    {
        public GetManifestEvent(string parameters) : base(parameters)
        {
        }
    }

    /// <summary>
    /// Carries the fetch outcome back onto the state machine together with the request that started
    /// it.
    /// </summary>
    private class ReceiveManifestEvent : EventBase
    {
        public Exception Error { get; }
        public GetManifestEvent Trigger { get; }
        public IPublicationManifest Manifest { get; }

        public ReceiveManifestEvent(GetManifestEvent trigger, Exception error, IPublicationManifest manifest)
        {
            Trigger = trigger;
            this.Manifest = manifest;
            Error = error;
        }
    }
    
    private class InvalidateStateEvent : EventBase { }

    /// <summary>
    /// Exactly one of data or error is expected to be set; both null means no record was found.
    /// </summary>
    private class ScmStatusEvent : EventBase
    {
        public byte[] ServiceData { get; }
        public Exception Error { get; }
        public ScmStatusEvent(byte[] serviceData, Exception error)
        {
            this.ServiceData = serviceData;
            this.Error = error;
        }
    }

    /// <summary>
    /// The status result returned reflects the state after the password was used.
    /// </summary>
    private class SetPasswordEvent : WaitableEventTaskBase<DigidStatusResult>
    {
        public IPasswordHandle Password { get; }
        public SetPasswordEvent ( IPasswordHandle password ) { this.Password = password; }
    }

    private class ScmTryOpenEvent : EventBase { }

    /// <summary>
    /// The int result is not set by any handler; only completion or failure matters.
    /// </summary>
    private class SetupCredentialEvent : WaitableEventTaskBase<int> { }

    private class GetCredentialEvent : WaitableEventTaskBase<ISecurityContext> { }

    private class CredentialInstalledEvent : EventBase { }

    private class CaResultEvent : EventBase { }

    private class ResetEvent : WaitableEventTaskBase<int> { }

    /// <summary>
    /// Raised by background certificate and install work; its handling depends on the state at
    /// arrival.
    /// </summary>
    private class ErrorEvent : EventBase
    {
        public readonly Exception Error;
        public ErrorEvent (Exception error) { this.Error = error; }
    }
 }
