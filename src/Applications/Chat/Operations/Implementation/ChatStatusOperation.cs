/*
 * Handles the STATUS command of the chat application, covering session, credential, repository,
 * key-store, digital-identity, workspace, profile and URI queries. The constructor takes the typed
 * command, picks an action code, and wraps four argument validators in Lazy fields, so each
 * argument is checked only when a handler first reads it. Execute switches on the action code and
 * calls one private handler; most handlers build a result object and pass it to AddResult.
 * Collections.DefaultSecurity and Collections.DefaultRepository together hold the current session:
 * the login, clear, key-store-open and identity-login handlers write them, and the status builders
 * read them. Execute's finally block decides whether to trace the outcome, whether the handler
 * succeeded or threw.
 */
using DORLERIA;
using DORLERIA.Collections;
using DORLERIA.Collections.Data;
using DORLERIA.Configuration;
using DORLERIA.Extensions;
using DORLERIA.Manifest;
using DORLERIA.Notifications;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Shell.Model;
using DORLERIA.Validation;

using Applications.Chat.Configuration;
using Applications.Chat.Converters;
using Applications.Chat.Data;
using Applications.Chat.Data.DIGID;
using Applications.Chat.Operations.Abstract;
using Applications.Chat.Services;
using Applications.Chat.Diagnostics;
using Applications.Chat.Manifest;
using Applications.Chat.Services.DIGID;
using Applications.Chat.Settings;

using CFS.Commands.Workspace;
using CFS.Converter;
using CFS.Database;
using CFS.Commands.Database;
using CFS.Commands.Database.Parameters;

using CUBE4265.Converters;

using Common;
using static Common.ClassTrace;

using Presentation.PHTML;

using Security;
using Security.Context;
using Security.Interfaces.Passwords;
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Security.P4363;


namespace Applications.Chat.Operations.Implementation
{
    /// <summary>
    /// One instance serves one command: the action code and the Lazy validators are fixed in the
    /// constructor and then read by whichever handler Execute picks.
    /// </summary>
    internal class ChatStatusOperation : Operation
    {
        /// <summary>
        /// The validators only run when a handler first reads UserName, Password, ConnectAs or
        /// Repository, so an action that never touches an argument cannot fail on it.
        /// </summary>
        public ChatStatusOperation(OperationContext context)
            : base(context)
        {
            // This is a direct cast, so a context whose command is not a ChatStatusCommand makes
            // the constructor throw InvalidCastException.
            Command = (ChatStatusCommand)Context.Command;
            // A missing action becomes the string "default". No case in Execute matches that
            // string, so it reaches the switch's default branch and throws E4378-04.
            ActionCode = Command.Action ?? "default";

            // Lazy<T> built from a delegate uses ExecutionAndPublication mode. The validator runs
            // at most once, and if it throws, the same exception is rethrown on every later read.
            _username = new(ValidateUserName);
            _password = new(ValidatePassword);
            _connectas = new(ValidateConnectAs);
            _repository = new(ValidateRepository);
        }

        public override string ActionCode { get; }
        /// <summary>
        /// Hides the base Command with the typed form, so handlers can read STATUS-specific fields
        /// such as Action, ContainerName and Filtering without casting again.
        /// </summary>
        protected new ChatStatusCommand Command { get; }

        public override string CommandName => "STATUS";
        /// <summary>
        /// Reads the static _templates Lazy, so all instances share one array of four descriptors.
        /// </summary>
        protected CollectionTemplateDescriptor[] CollectionTemplates => _templates.Value;

        protected IPasswordHandle Password => _password.Value;
        protected override string UserName => _username.Value;
        protected ISecurityContext ConnectAs => _connectas.Value;
        protected IRepositoryLocator Repository => _repository.Value;

        /// <summary>
        /// Gates the trace of the loaded auto-login settings in SessionTryAutoLogin. Only the key
        /// container and repository URI are written to that trace.
        /// </summary>
        protected bool ShowAuthSettings => IsTraceEnabled(typeof(ChatAuthSettingsTraceFlag));
        protected override bool ShowSummary => base.ShowSummary || IsTraceEnabled(typeof(ChatStatusOperationTraceFlag));

        /// <summary>
        /// Dispatches on ActionCode. Some handlers return a value that is passed to AddResult here;
        /// others call AddResult themselves, sometimes more than once, as PrincipalListing and
        /// DigidLogin do.
        /// </summary>
        public override async Task Execute()
        {
            // Stays null on success. It is set only in the catch, so the finally block can tell a
            // failed run from a successful one.
            Exception? error = null;
            var verbose = Verbose;

            try
            {
                switch (ActionCode)
                {
                    case "descriptor":
                        // The null-forgiving RecordType is handed to StatusDescriptor, which
                        // resolves it against the chat interface type set.
                        AddResult(StatusDescriptor(Command.RecordType!));
                        break;

                    case "collection-templates":
                        AddResult(StatusCollectionTemplates());
                        break;

                    case "auth-service-listing":
                        AddResult(AuthServiceListing());
                        break;

                    case "repository-listing":
                        // RepositoryListing adds its own result, so nothing is passed to AddResult
                        // here.
                        await RepositoryListing();
                        break;

                    case "repository-connect":
                        // Both connect actions share one method. Only repository-home passes
                        // makehome=true, which may also make the repository the session default.
                        AddResult(await RepositoryConnect());
                        break;

                    case "repository-home":
                        AddResult(await RepositoryConnect(true));
                        break;

                    case "repository-status":
                        await RepositoryStatus();
                        break;

                    case "repository-catalog-proposals":
                        await RepositoryCatalogProposals();
                        break;

                    case "repository-catalog-add":
                        await RepositoryCatalogAdd();
                        break;

                    case "session-status":
                        AddResult(SessionStatus());
                        break;

                    case "session-try-autologin":
                        AddResult(SessionTryAutoLogin());
                        break;

                    case "session-clear-autologin":
                        SessionClearAutoLogin();
                        break;

                    case "session-login":
                        AddResult(SessionLogin());
                        break;

                    case "session-persist":
                        SessionPersist();
                        break;

                    case "session-logout":
                        await SessionLogout();
                        break;

                    case "session-clear":
                        AddResult(SessionClear());
                        break;

                    case "pfx-listing":
                        AddResult(PfxListing());
                        break;

                    case "pfx-create":
                    // Both action names run the same handler, which creates the user container and
                    // then logs in with it.
                    case "user-create":
                        await PfxCreate();
                        break;

                    case "pfx-open":
                        AddResult(PfxOpen());
                        break;

                    case "principal-listing":
                        PrincipalListing();
                        break;

                    case "inventory-validate":
                        await InventoryValidate();
                        break;

                    case "inventory-mount":
                        await InventoryMount();
                        break;

                    case "uri-info":
                        await UriInfo();
                        break;

                    case "uri-inspect":
                        await UriInspect();
                        break;

                    case "digid-status":
                        await DigidStatus();
                        break;

                    case "digid-certreq":
                        await DigidCertReq();
                        break;

                    case "digid-open":
                        await DigidOpen();
                        break;

                    case "digid-login":
                        await DigidLogin();
                        break;

                    case "digid-rc-gen":
                        // The "digid-rc-gen" action runs DigidOptions, which generates the
                        // recovery code when the identity status carries a user name.
                        await DigidOptions();
                        break;

                    case "digid-voucher-promo":
                        await DigidVoucherPromo();
                        break;

                    case "key-store-listing":
                        await SysksListing();
                        break;

                    case "key-store-open":
                        await SysksOpen();
                        break;

                    case "workspace-status":
                        await GetWorkspaceStatus();
                        break;

                    case "profile-status":
                        await GetProfileStatus();
                        break;

                    case "profile-publish":
                        await ProfilePublish();
                        break;

                    case "notification-received":
                        await NotificationReceived();
                        break;

                    default:
                        // Every unknown action ends up here, including a missing one, which the
                        // constructor turned into "default".
                        throw new ArgumentException($"E4378-04: CHAT command STATUS action {ActionCode.Quote()} was not supported.");
                }
            }
            catch (Exception ex)
            {
                error = ex;
                // A bare throw rethrows the original exception with its stack intact, after the
                // error has been recorded for the finally block.
                throw;
            }
            finally
            {
                // Runs on success and on failure. Whether a trace is written depends on
                // ShouldTrace with the captured error, which is null on success.
                if (ShouldTrace(error))
                {
                    TraceResult(Command, error, "M4379-19", UriConverter.GetDisplayUrl(Command.URI), LogSeverity.debug);
                }
            }
        }

        /// <summary>
        /// Lists .pfx files from the credential directory as PFX containers. When the command names
        /// a container, only files whose name without extension equals it are kept; for example,
        /// ContainerName "work" keeps "work.pfx". If the directory does not exist, the collection
        /// is returned with Containers left as the constructor set it.
        /// </summary>
        private SecurityContainerCollection PfxListing()
        {
            Func<string, bool> filter;

            var pfxdirectory = DORLERIAConfiguration.CredentialDirectory;
            var collection = new SecurityContainerCollection();

            if (Directory.Exists(pfxdirectory))
            {
                var pfxname = Command.ContainerName;
                if (pfxname != null)
                {
                    // The == comparison is ordinal and case-sensitive, so "Work" does not match
                    // "work.pfx".
                    filter = e => pfxname == System.IO.Path.GetFileNameWithoutExtension(e);
                }
                else
                {
                    filter = _ => true;
                }

                // Directory.GetFiles with a search pattern looks only in the top directory, not in
                // subdirectories.
                collection.Containers = Directory.GetFiles(pfxdirectory, "*.pfx")
                    .Where(filter)
                    .Select(e => new SecurityContainerResult
                    {
                        Name = System.IO.Path.GetFileNameWithoutExtension(e),
                        ContainerKind = "PFX",
                    })
                    .ToList();
            }

            return collection;
        }

        /// <summary>
        /// Creates the user container, then logs in with the same user name and password. The login
        /// must follow the creation, because it needs the new container. Reading UserName, Password
        /// and Repository here triggers their validators, so a rejected user name throws before
        /// anything is created. The result added is the creation status, not the login status.
        /// </summary>
        private async Task PfxCreate()
        {
            var createuser = new UserCreateInstruction()
            {
                CommonName = UserName,
                Password = Password,
                Repository = Repository,
            };
            await createuser.ExecuteAsync(this);

            var loginuser = new UserLoginInstruction
            {
                UserName = UserName,
                Password = Password,
            };
            await loginuser.ExecuteAsync(this);

            AddResult(createuser.Status);
        }

        /// <summary>
        /// Opens a named credential with the command's password and reports it as an opened
        /// security status. It does not change the session default; only SessionLogin or auto-login
        /// do that.
        /// </summary>
        private SecurityStatusResult PfxOpen()
        {
            var parameters = new CredentialParameters
            {
                Name = UserName,
                Password = Password,
            };

            var result = PfxOpenCommon(parameters);
            return GetSecurityStatus(result);
        }
        /// <summary>
        /// Shared by PfxOpen and SessionTryAutoLogin. The opened context is registered in
        /// Server.Certificates, which is where SessionLogin and ValidateConnectAs later look
        /// contexts up by name, and where PrincipalListing enumerates them.
        /// </summary>
        private ISecurityContext PfxOpenCommon(CredentialParameters parameters)
        {
            var security = Server.Protection.OpenCredential(parameters);

            Trace(true, $"M4428-01: CHAT credential OPEN [{security}].");

            Server.Certificates.RegisterContext(security);

            return security;
        }

        private DigidClientManager DigidGetClient()
        {
            // Looks up the identity client entry for the command's user name; the null-forgiving
            // operator assumes the command supplied one.
            return DigidClientManager.GetEntry(Command.UserName!, Collections.Protection);
        }

        /// <summary>
        /// When a credential is available, marks whether a repository is selected. It uses the
        /// first location in the status's own repository list, looked up through
        /// RepositoryManager.Lookup, or the session default repository when the list is empty or
        /// null. Without a credential, both fields keep whatever the status already held.
        /// </summary>
        private DigidStatusResult DigidDecorateResult(DigidStatusResult result)
        {
            if (result.IsCredentialAvailable)
            {
                // The `is string location` pattern fails when RepositoryURIs, Locations or the
                // first element is null, and then the session default repository is used instead.
                var repository = result.RepositoryURIs?.Locations?.FirstOrDefault() is string location
                    ? RepositoryManager.Lookup(location)
                    : Collections.DefaultRepository;

                result.IsRepositorySelected = repository != null;
                result.SelectedRepository = repository?.Location;
            }

            return result;
        }            

        /// <summary>
        /// Reports identity status, passing the command's ResetDigid flag to GetStatus. An
        /// available credential is registered in Collections.Certificates but is not made the
        /// session default; DigidLogin does that.
        /// </summary>
        private async Task DigidStatus()
        {
            ISecurityContext? credential;

            var dcm = DigidGetClient();
            var result = await dcm.GetStatus(Command.ResetDigid);

            // Because && short-circuits, GetCredential is awaited only when the status says a
            // credential is available. The assignment inside the condition then skips registration
            // when it returns null.
            if (result.IsCredentialAvailable && (credential = await dcm.GetCredential()) != null)
            {
                Collections.Certificates.RegisterContext(credential);
            }

            result = DigidDecorateResult(result);
            AddResult(result);
        }

        /// <summary>
        /// Decoration runs before RepositoryURIs is replaced, so SelectedRepository reflects the
        /// status's own list and not the manifest's. A recovery code is generated only when the
        /// status carries a user name.
        /// </summary>
        private async Task DigidOptions()
        {
            var dcm = DigidGetClient();
            var result = await dcm.GetStatus();

            result = DigidDecorateResult(result);

            if (result.UserName != null)
            {
                result.RecoveryCode = RecoveryCodeGenerator.GenerateRecoveryCode();
            }

            var m = await dcm.GetDomainManifest();
            if (m != null)
            {
                // Overwrites the repository list with the one from the domain manifest, and only
                // when a manifest was returned.
                result.RepositoryURIs = ManifestConverter.GetRepositoryList(m);
            }

            AddResult(result);
        }
        /// <summary>
        /// Requests an identity certificate. The client options must be set before SetPassword and
        /// SetupCredential run, because setup reads the store choice, home repository and recovery
        /// code from the entry.
        /// </summary>
        private async Task DigidCertReq()
        {
            // Null when the command has no password. Otherwise the value is parsed as a qualified
            // password rather than taken as plain text.
            var password = ValidateQualifiedPassword();

            var digid = DigidClientManager.GetEntry(Command.UserName!, Collections.Protection);
            digid.UseStore = Command.UseKeyStore;
            digid.UseMachineStore= Command.UseMachineStore;
            // Reading Repository runs ValidateRepository on the command's repository argument at
            // this point.
            digid.HomeRepository = Repository;
            digid.RecoveryCode = Command.RecoveryCode;

            await digid.SetPassword(password);
            var result = await digid.SetupCredential();

            result = DigidDecorateResult(result);
            AddResult(result);
        }

        private async Task DigidOpen()
        {
            // Parse receives the null-forgiving Password, so this action expects the command to
            // carry one.
            var password = PasswordFactory.Parse(Command.Password!);

            var dcm = DigidClientManager.GetEntry(Command.UserName!, Collections.Protection);
            var result = await dcm.SetPassword(password);

            result = DigidDecorateResult(result);
            AddResult(result);
        }
        /// <summary>
        /// Fetches the identity credential and makes it the session's security. It adds two
        /// results: the decorated identity status, then the session status, which now reflects the
        /// new default.
        /// </summary>
        private async Task DigidLogin()
        {
            var digidclient = DigidClientManager.GetEntry(Command.UserName!, Collections.Protection);

            var credential = await digidclient.GetCredential();

            // The context returned by RegisterContext is the one stored as default, so later
            // lookups and the default refer to the same registered object.
            credential = Collections.Certificates.RegisterContext(credential);
            Collections.DefaultSecurity = credential;

            var result = await digidclient.GetStatus();
            result = DigidDecorateResult(result);
            AddResult(result);
            AddResult(GetSessionStatus());
        }
        /// <summary>
        /// Reading Repository here runs its validator. The explicit null check guards against the
        /// validator yielding null before the voucher request is made.
        /// </summary>
        private async Task DigidVoucherPromo()
        {
            if (Repository == null)
            {
                throw new ArgumentException("E4996-11: repository required.");
            }

            var dcm = DigidClientManager.GetEntry(Command.UserName!, Collections.Protection);
            var voucher = await dcm.GetPromotionVoucherCode(Repository)!;

            var result = await dcm.GetStatus();
            result = DigidDecorateResult(result);
            // The voucher is attached after decoration, since DigidDecorateResult does not touch
            // VoucherCode.
            result.VoucherCode = voucher;
            AddResult(result);
        }

        private delegate bool SysksFilterMethod(X509Certificate2 c);

        /// <summary>
        /// Builds a conjunction. &amp;&amp; short-circuits, so the right predicate is never
        /// evaluated for a certificate the left one rejects.
        /// </summary>
        private SysksFilterMethod Compose(SysksFilterMethod left, SysksFilterMethod right)
        {
            return a => left(a) && right(a);
        }

        /// <summary>
        /// Reads the CN entry from the certificate subject, split on '=' and ','. It accepts the
        /// certificate when that value is an identifier, an email name or a host name. A subject
        /// with no CN entry, or a non-string value, fails the `is string` pattern and is rejected.
        /// </summary>
        private bool IsDigidCertificate(X509Certificate2 c)
        {
            var cn = new NameValueParser('=', ',').Parse(c.Subject)["CN"];

            return cn is string s
                && (NameValidation.ValidateIdentifier(s) || NameValidation.ValidateEmailName(s) || NameValidation.ValidateHostName(s));
        }

        /// <summary>
        /// Starts from the caller's predicate combined with the CN check, then adds one AND clause
        /// per command filter. CertificateHash is the only supported property; any other property
        /// throws NotSupportedException before the store is read.
        /// </summary>
        private SysksFilterMethod SysksBuildFilter(SysksFilterMethod? before = null)
        {
            var includefilter = Compose(before, IsDigidCertificate);

            var filters = Command.Filtering;
            if (filters != null && filters.Filters != null)
            {
                foreach (var filter in filters.Filters)
                {
                    // The value is declared inside the loop, so each lambda captures its own
                    // condition rather than the last one.
                    var value = filter.Condition;

                    switch (filter.Property)
                    {
                        case "CertificateHash":

                            // GetCertHashString returns the SHA-1 thumbprint as uppercase hex. The
                            // condition must match that form exactly, because the comparison is
                            // ordinal.
                            includefilter = Compose(includefilter, c => c.GetCertHashString() == value);
                            break;

                        default:

                            throw new NotSupportedException($"E4987-04: key-store filter {filter.Property.Quote()} was not supported.");
                    }
                }
            }

            return includefilter;
        }

        /// <summary>
        /// Lists the current user's personal-store certificates that have a private key and pass
        /// the CN check and any hash filters. Results are sorted by the converted UserName. The
        /// store is opened read-only and closed when the `using` declaration disposes it at method
        /// exit.
        /// </summary>
        private async Task SysksListing()
        {
            var result = new CertificateList();

            var includefilter = SysksBuildFilter(c => c.HasPrivateKey);

            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            result.Certificates = store.Certificates.Cast<X509Certificate2>()
                .Where(c => includefilter(c))
                .Select(ChatCertificateConverter.GetCertificateStatus)
                .OrderBy(c => c.UserName)
                .ToList();

            AddResult(result);
        }

        /// <summary>
        /// Opens a key-store credential, taking the certificate hash from ContainerName. It
        /// registers the credential and makes it the session security. The status is added before
        /// DefaultSecurity is set, so it does not depend on the session change.
        /// </summary>
        private async Task SysksOpen()
        {
            var parameters = new CredentialParameters
            {
                CertHash = Command.ContainerName,
                UseStore = true
            };

            // Opens through Collections.Protection, while PfxOpenCommon uses Server.Protection.
            var credential = Collections.Protection.OpenCredential(parameters);

            credential = Collections.Certificates.RegisterContext(credential);
            AddResult(ChatCertificateConverter.GetCertificateStatus(credential));

            Collections.DefaultSecurity = credential;
        }

        private delegate bool RepositoryFilterMethod(RepositoryMonitorStatus argument);

        private RepositoryFilterMethod Compose(RepositoryFilterMethod left, RepositoryFilterMethod right)
        {
            return a => left(a) && right(a);
        }
        /// <summary>
        /// Returns true when the session advertises any of the requested services. Without a
        /// session it returns false. When no advertised service matches and the requested set
        /// contains the literal home service name, a writable session counts as supporting it,
        /// which covers sessions that do not advertise that service.
        /// </summary>
        private bool RepositoryServiceSupported(RepositoryMonitorStatus a, HashSet<string> servicestolookfor)
        {
            var supported = false;

            if (a.Session is RepositorySessionStatus session)
            {
                if (session.RepositoryServices is IEnumerable<string> services)
                {
                    supported = services.Any(r => servicestolookfor.Contains(r));
                }

                // check specifics on list to handle missing x/y service ads
                if (!supported && servicestolookfor.Contains("cube/home-5028"))
                {
                    supported = session.CanWrite();
                }
            }

            return supported;
        }
        /// <summary>
        /// Splits the condition on spaces, commas and semicolons and trims each part. For "a, b"
        /// the split gives "a", "" and "b", so the set holds those three strings, and the filter
        /// passes a repository advertising any one of them.
        /// </summary>
        private RepositoryFilterMethod BuildRepositoryServiceFilter(string condition)
        {
            var services = condition.Split(' ', ',', ';')
                .Select(s => s.Trim())
                .ToHashSet();

            return a => RepositoryServiceSupported(a, services);
        }
        /// <summary>
        /// Starts from a predicate that accepts everything and adds one AND clause per filter.
        /// ServicesAll adds the service check, and Writable requires a session that can write; a
        /// repository without a session fails it. Any other property throws ArgumentException.
        /// </summary>
        private RepositoryFilterMethod BuildRepositoryFilter()
        {
            RepositoryFilterMethod includefilter = _ => true;

            var filternode = Command.Filtering;
            if (filternode != null)
            {
                var filters = filternode.Filters;
                if (filters != null)
                {
                    foreach (var filter in filters)
                    {
                        switch (filter.Property)
                        {
                            case "ServicesAll":

                                // The null-forgiving Condition reaches Split, so a ServicesAll
                                // filter is expected to carry a condition.
                                includefilter = Compose(includefilter, BuildRepositoryServiceFilter(filter.Condition!));
                                break;

                            case "Writable":

                                includefilter = Compose(includefilter, a => a.Session?.CanWrite() ?? false);
                                break;

                            default:

                                throw new ArgumentException($"E4982-18: repository filter {filter.Property.Quote()} was not supported.");                            
                        }
                    }
                }
            }
            
            return includefilter;
        }

        /// <summary>
        /// Runs the listing instruction, then filters and converts each monitor status. The filter
        /// is built before ExecuteAsync, so an unsupported filter property throws before any
        /// repository is queried. The command's repository, when its validator yields one, is added
        /// to the instruction's list before execution.
        /// </summary>
        private async Task RepositoryListing()
        {
            var listing = new RepositoryListingInstruction();

            if (Command.EnableAdvertisement)
            {
                listing.IncludeAdvertisements = true;
            }

            var repository = Repository;
            if (repository != null)
            {
                listing.Repositories.Add(repository);
            }

            var filter = BuildRepositoryFilter();

            await listing.ExecuteAsync(this);

            // Results is dereferenced with the null-forgiving operator, so the listing instruction
            // is expected to have filled it.
            var result = new RepositoryCollection
            {
                Status = listing.Results!
                    .Where(r => filter(r))
                    .Select(ConvertRepositoryStatus)
                    .ToList(),
                Actions = ChatMenuFactory.GetActions(new[] { ChatCommandID.RepositoryConnect, ChatCommandID.Refresh }).ToList()
            };

            AddResult(result);
        }
        /// <summary>
        /// Queries one repository and reports its connection state. The error comes either from a
        /// thrown inquiry, which is logged as W4429-07 and then caught, or from the session's own
        /// Error. With makehome set and no error, the repository becomes the session default only
        /// if it is connected and writable; otherwise Disposition is set to RepositoryNotConnected
        /// or RepositoryNotWritable.
        /// </summary>
        private async Task<RepositoryConnectionStatus> RepositoryConnect(bool makehome = false)
        {
            Exception? error = null;
            RepositorySessionStatus? session = null;

            var locator = RepositoryManager.Instance.GetRepositoryLocator(Command.Repository!);
            var result = new RepositoryConnectionStatus
            {
                Location = locator.Location,
            };                

            // The inquiry runs as the ConnectAs context: the named command context, or
            // Server.DefaultSecurity when none is named.
            var inquiry = locator.GetRepositoryService<IRepositoryStatusInquiry>(ConnectAs);

            try
            {
                session = await inquiry.GetStatus();
            }
            catch (Exception ex)
            {
                Warning(true, $"W4429-07: repository inquiry error: {ex.Message}", ex);
                error = ex;
            }

            if (session != null)
            {
                result.DisplayName = session.DisplayName;
                result.SessionIdentifier = session.SessionIdentifier;
                result.IsConnected = session.IsConnected;
                result.IsWritable = session.CanWrite();
                // A session exists only when GetStatus did not throw, so this replaces a null
                // error with the session's own error, if it has one.
                error = session.Error;
            }

            if (error != null)
            {
                result.Error = ErrorInfoBasicConverter.GetErrorInfo(error);
            }
            else if (makehome)
            {
                if (!result.IsConnected)
                {
                    result.Error = ErrorInfoBasicConverter.GetErrorInfo(new ArgumentException("E4979-06: repository not connected."));
                    result.Disposition = "RepositoryNotConnected";
                }
                else if (result.IsWritable)
                {
                    // Only reached with no error, a live connection and write access.
                    Collections.DefaultRepository = locator;
                }
                else
                {
                    result.Error = ErrorInfoBasicConverter.GetErrorInfo(new ArgumentException("E4978-11: repository write access required."));
                    result.Disposition = "RepositoryNotWritable";
                }
            }

            return result;
        }
        /// <summary>
        /// Gets the monitor status of the command's repository and converts it with the same
        /// mapping the listing uses.
        /// </summary>
        private async Task RepositoryStatus()
        {
            var locator = RepositoryManager.Instance.GetRepositoryLocator(Command.Repository!);
            var session = await Collections.Repositories.GetMonitorStatus(locator);

            var result = ConvertRepositoryStatus(session);
            AddResult(result);
        }
        /// <summary>
        /// Maps a monitor status to the display result. Capacity available is purchased minus used;
        /// for example, BSPurchased 10 and BSUsed 3 give FormatCapacity(7). With GeneralAccess
        /// "Owner" the actions are VoucherSetup, ItemProperties, VoucherPush and Remove. Any other
        /// access, or no session, gives only the last three.
        /// </summary>
        private RepositoryConnectionStatus ConvertRepositoryStatus(RepositoryMonitorStatus argument)
        {
            var result = new RepositoryConnectionStatus()
            {
                DisplayName = argument.DisplayName,
                Location = argument.Location,
                LocationURL = argument.Location,
                Error = ErrorInfoBasicConverter.GetErrorInfo(argument.ConnectError),
            };

            var actions = new List<ChatCommandID>();

            var session = argument.Session;
            if (session != null)
            {
                // A null storage key leaves StorageKey null, because of the ?. operator; otherwise
                // the key is shown in base32.
                result.StorageKey = session.StorageKey?.ToBase32();
                result.Implementation = session.Implementation;
                result.Owner = session.Owner;
                result.ConnectedAs = session.UserName;
                result.GeneralAccess = session.GeneralAccess;
                result.AssertedQuota = session.AssertedQuota;
                result.ActiveQuota = session.ActiveQuota;
                result.CapacityAvailable = CapacityConverter.FormatCapacity(session.BSPurchased - session.BSUsed);
                result.CapacityPurchased = CapacityConverter.FormatCapacity(session.BSPurchased);
                result.CapacityUsed = CapacityConverter.FormatCapacity(session.BSUsed);
                result.QuotaAsserted = CapacityConverter.FormatQuota(session.AssertedQuota);
                result.QuotaUsed = CapacityConverter.FormatQuota(session.ActiveQuota);
                result.IsConnected = session.IsConnected;
                result.IsWritable = session.CanWrite();

                switch (result.GeneralAccess)
                {
                    case "Read":

                        break;

                    case "Owner":

                        actions.Add(ChatCommandID.RepositoryVoucherSetup);
                        break;

                    default:

                        break;
                }
            }

            var settings = argument.Settings;
            if (settings != null)
            {
                result.SearchPriority = settings.SearchPriority;
            }

            actions.Add(ChatCommandID.ItemProperties);
            actions.Add(ChatCommandID.RepositoryVoucherPush);
            actions.Add(ChatCommandID.RepositoryRemove);

            result.Actions = ChatMenuFactory.GetActions(actions).ToList();

            return result;
        }
        /// <summary>
        /// Collects repository advertisements and keeps those offering the configured catalog
        /// service. Each kept advertisement is marked selected.
        /// </summary>
        private async Task RepositoryCatalogProposals()
        {
            var checkads = new RepositoryAdCollector();
            var ads = await checkads.GetAdvertisements();

            var result = new RepositoryAdvertisementCollection
            {
                Items = ads.Results!
                    .Where(RepositoryServiceIsCatalog)
                    .Select(ConvertRepositoryAdvertisement)
                    .ToList()
            };

            AddResult(result);
        }
        private RepositoryAdvertisement ConvertRepositoryAdvertisement(RepositoryAdResult argument)
        {
            var result = new RepositoryAdvertisement
            {
                DisplayName = argument.DisplayName,
                Description = argument.Description,
                Location = argument.RepositoryURI,
                HomePageURI = argument.HomePageURI,
                LogoURI = argument.LogoURI,
                IsSelected = true,
            };

            return result;
        }
        private bool RepositoryServiceIsCatalog(RepositoryAdResult argument)
        {
            var servicekind = DORLERIAConfiguration.CatalogServiceName;

            // string.Equals is ordinal and case-sensitive, so the service kind must match the
            // configured catalog name exactly.
            return argument.Services.Any(
                s => s.ServiceKind.Equals(servicekind));
        }
        /// <summary>
        /// Adds the command's repository to the stored preferences by fetching its monitor status
        /// and passing it to the preferences service. The status is fetched before the service
        /// check, so the repository is contacted even when preferences are unsupported and the
        /// method then throws.
        /// </summary>
        private async Task RepositoryCatalogAdd()
        {
            // add repo to listing based on location spec given (e.g. from ad)
            Check(Repository != null, "E5002-10: repository specification required.");

            var session = await Collections.Repositories.GetMonitorStatus(Repository!, null, true);
            if (Collections.TryGetService<IRepositoryPreferences>(out var prefs))
            {
                await prefs.Update(session);
            }
            else
            {
                throw new NotSupportedException("E5002-11: repository preferences not supported.");
            }

            AddResult(ConvertRepositoryStatus(session));
        }

        /// <summary>
        /// Disposition defaults to "opened". Only the first repository URI from the credential is
        /// reported.
        /// </summary>
        private SecurityStatusResult ConvertSecurityStatus(ISecurityContext credential, string? disposition = null)
        {
            var result = new SecurityStatusResult()
            {
                KeyID = credential.KeyIdentifier,
                UserName = credential.UserName,
                Disposition = disposition ?? "opened",
                RepositoryURI = credential.GetRepositoryURIs().FirstOrDefault(),
                HasPrivateKey = credential.HasPrivateKey,
                CertHashString = credential.GetCertHashString(),
            };

            return result;
        }

        /// <summary>
        /// Resolves the record-type reference against the chat interface types and returns the
        /// descriptor the factory builds for the resolved type.
        /// </summary>
        private RecordSetDescriptor StatusDescriptor(string styperef)
        {
            var stype = styperef.Resolve(new CHAT_InterfaceTypeSet().GetTypes());
            return RecordSetDescriptorFactory.GetDescriptor(stype);
        }
        /// <summary>
        /// Returns all four templates when TemplateKey is null or empty. Otherwise it keeps only
        /// descriptors whose TemplateKey equals the command's key exactly, so an unknown key yields
        /// an empty list rather than an error.
        /// </summary>
        private CollectionTemplateCollection StatusCollectionTemplates()
        {
            var list = CollectionTemplates.AsEnumerable();

            if (!string.IsNullOrEmpty(Command.TemplateKey))
            {
                list = list.Where(e => e.TemplateKey == Command.TemplateKey);
            }

            var collection = new CollectionTemplateCollection
            {
                Templates = list.ToList(),
            };

            return collection;
        }
        /// <summary>
        /// Adds two results in order: an action menu with the principal-open command, then the
        /// status of every context registered in Server.Certificates.
        /// </summary>
        private void PrincipalListing()
        {
            var actions = new ActionMenuCommandList()
                .WithItem(ChatActionCommandFactory.CreateActionCommand(ChatCommandID.PrincipalOpen, "U4481-15"));

            AddResult(actions);

            var listing = new SecurityStatusCollection
            {
                Results = Server.Certificates.Contexts.Select(c => GetSecurityStatus(c)).ToList(),
            };

            AddResult(listing);
        }

        /// <summary>
        /// Unlike ConvertSecurityStatus, this reports CommonName and omits the repository URI.
        /// </summary>
        private SecurityStatusResult GetSecurityStatus(ISecurityContext context)
        {
            var result = new SecurityStatusResult()
            {
                KeyID = context.KeyIdentifier,
                UserName = context.UserName,
                CommonName = context.CommonName,
                HasPrivateKey = context.HasPrivateKey,
                CertHashString = context.GetCertHashString(),
                Disposition = "opened",
            };

            return result;
        }

        /// <summary>
        /// Starts from the session status and adds indications when the inventory can be mounted.
        /// The repository is the command's, or else the one for the home URI, or else the session
        /// default. Worked cases: if the collection is available and the repository is not
        /// writable, the info and error indications are added and mounting is disallowed. If the
        /// collection is unavailable and the repository is not writable, only the warning is added.
        /// If the repository is writable, only the info indication is added, and only when the
        /// collection is available.
        /// </summary>
        private async Task InventoryValidate()
        {
            var indications = new List<ChatIndication>();

            var security = Security;

            var result = SessionStatus();
            if (result.CanInventoryBeMounted)
            {
                var collectionuri = DORLERIAWorkspace.BuildWorkspaceURI(security, Command.Selector);

                var repository = Repository ?? RM.GetRepositoryLocator(result.HomeRepositoryURI!) ?? Collections.DefaultRepository;

                // GetCollectionStatus is awaited before the repository status, so both checks
                // refer to the same resolved repository.
                var collstat = await GetCollectionStatus(collectionuri, repository);

                var rss = await repository!.GetStatus(security);

                if (collstat.State != MountState.Unavailable)
                {
                    indications.Add(new ChatIndication
                    {
                        CssClass = "indication",
                        Content = "{CHAT.R.Indication.M4977-09}",
                    });

                    if (!rss.CanWrite())
                    {
                        indications.Add(new ChatIndication
                        {
                            CssClass = "error",
                            Content = "{CHAT.R.Indication.E4977-08}",
                        });

                        result.CanInventoryBeMounted = false;
                    }
                }

                // Because the error branch has already cleared CanInventoryBeMounted, the warning
                // applies only when the collection was unavailable.
                if (result.CanInventoryBeMounted == true && !rss.CanWrite())
                {
                    indications.Add(new ChatIndication
                    {
                        CssClass = "warning",
                        Content = "{CHAT.R.Indication.W4977-10}",
                    });
                }
            }

            // An empty list becomes null, so the result carries no indications at all rather than
            // an empty set.
            result.Indications = indications.Any()
                ? indications.ToList()
                : null!;

            AddResult(result);
        }
        /// <summary>
        /// Mounts the workspace, then invalidates the "@" manifest cache entry and the trust entry
        /// for the default user. This order means later reads see the mounted inventory. It expects
        /// a default security context, whose UserName is passed to the trust cache.
        /// </summary>
        private async Task InventoryMount()
        {
            await Server.Workspace!.Mount();

            Collections.ManifestCache!.Invalidate(new[] { "@" }, true);

            Collections.Trust!.Invalidate(Collections.DefaultSecurity!.UserName!);

            AddResult(SessionStatus());
        }

        private async Task GetWorkspaceStatus()
        {
            var result = await WorkspaceStatusRead();
            AddResult(result);
        }
        /// <summary>
        /// Builds the workspace summary read by the workspace-status action and by ProfilePublish.
        /// Without an inventory service, only DefaultUserName is set. The catalog repositories
        /// exclude the master repository, and the first remaining location becomes CatalogLocation.
        /// </summary>
        private async Task<WorkspaceStatus> WorkspaceStatusRead()
        {
            IRepositoryLocator? homerepository = default;

            var username = Collections.DefaultSecurity?.UserName;

            var result = new WorkspaceStatus
            {
                DefaultUserName = username,
            };

            if (Collections.TryGetService<IInventoryManager>(out var inventory))
            {
                result.IsInventoryAvailable = inventory.IsAvailable;

                var entry = inventory.Entry;
                if (entry != null)
                {
                    homerepository = entry.MasterRepository;
                    result.CollectionURI = entry.CollectionURI;
                    result.MasterLocation = homerepository?.Location;
                }

                var catalogrepositories = await inventory.RepositoryPreferences.GetSearchRepositories();
                if (catalogrepositories != null)
                {                                        
                    // != on interface references compares object identity, so only the same
                    // locator instance as the master is removed.
                    catalogrepositories = catalogrepositories.Where(r => r != homerepository).ToArray();

                    result.IsCatalogConfigured = catalogrepositories.Any();
                    result.CatalogLocation = catalogrepositories.Select(r => r.Location).FirstOrDefault();
                }

                // Looks up the contact entry for the default user; a user counts as published when
                // the manifest lists any publication.
                var entrystatus = await Collections.ManifestCache!.GetContactEntry(username!);
                if (entrystatus != null)
                {
                    var manifest = entrystatus.Manifest;
                    if (manifest != null)
                    {
                        result.IsUserPublished = manifest.Publications.Any();
                        result.DisplayName = manifest.DisplayName;
                        result.Description = manifest.Description;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Both names return the same status built from the current session.
        /// </summary>
        private SessionStatusResult SessionStatus()
        {
            return GetSessionStatus();
        }

        /// <summary>
        /// Builds the session summary from the default security, the server workspace, the default
        /// repository and the security directory. The default repository is reported separately
        /// only when its location differs from the home URI in the certificate. For an active user
        /// "u", with the inventory available, ContactURI becomes "@/contacts/u".
        /// </summary>
        private SessionStatusResult GetSessionStatus()
        {
            var result = new SessionStatusResult();

            var security = Collections.DefaultSecurity;
            if (security != null)
            {
                result.ActiveUPN = security.UserName;
                result.SecurityImplementation = security.GetType().Name;

                result.HomeRepositoryURI = security.GetRepositoryURIs().FirstOrDefault();
                if (result.HomeRepositoryURI == null)
                {
                    // A missing home URI is warned about with a stack trace, but the status is
                    // still returned.
                    Warning(ShowWarnings, $"W4662-27: user {result.ActiveUPN.Quote()} home repository not specified in certificate.", Common.Log.GetStackTrace());
                }
            }

            var inventory = Server.Workspace!;
            if (inventory != null)
            {
                result.IsInventoryAvailable = inventory.IsInventoryAvailable;
                result.CanInventoryBeMounted = inventory.CanInventoryBeMounted;

                if (result.IsInventoryAvailable && result.ActiveUPN != null)
                {
                    result.ContactURI = $"@/contacts/{result.ActiveUPN}";
                }
            }

            var repository = Collections.DefaultRepository;
            if (repository != null && repository.Location != result.HomeRepositoryURI)
            {
                result.DefaultRepositoryURI = repository.Location;
            }

            var securitydir = DORLERIAConfiguration.SecurityDirectory;
            if (securitydir != null)
            {
                // Forward slashes are turned into backslashes, so "a/b" is reported as "a\b".
                securitydir = securitydir.Replace('/', '\\');
                result.SecurityDirectory = securitydir;
            }

            var menuselectors = new ChatItemMenuFlags
            {
                isworkspace = true,
            };
            result.Actions = ChatMenuFactory.GetActions(menuselectors).ToList();

            return result;
        }
        /// <summary>
        /// Makes a registered context the session security, together with a repository. The
        /// repository is chosen in order: the command's argument, the locator for the certificate's
        /// first repository URI, then the current default. With none of these it throws E4821-09.
        /// Settings are persisted only when the command asks for it and auto-login is enabled.
        /// </summary>
        private SessionStatusResult SessionLogin()
        {
            var security = Server.Certificates.LookupContext(Command.UserName!, false);
            if (security == null)
            {
                throw new ArgumentException("E4821-08: security context not found.");                
            }

            Trace(true, $"M4428-06: CHAT using security {security.UserName.Quote()} [{security}] ...");

            var repository = Repository;
            if (repository == null)
            {
                // FirstOrDefault returns the first projected locator even when it is null. So when
                // the first URI maps to nothing, the default repository is used, even if a later
                // URI would have mapped.
                var home = security.GetRepositoryURIs().Select(u => RM.GetRepositoryLocator(u)).FirstOrDefault();
                if (home != null)
                {
                    repository = home;
                }
                else
                {
                    repository = Collections.DefaultRepository;                    
                }
            }

            if (repository == null)
            {
                throw new ArgumentException("E4821-09: repository not specified.");
            }

            Trace(true, $"M4430-09: CHAT using repository {repository.Location.Quote()} ...");

            // Applied before persisting, because SessionPersist reads the new defaults from
            // Collections.
            SessionLoginApply(security, repository);

            if (Command.SaveSettings && Collections.IsAutoLoginEnabled)
            {
                SessionPersist();
            }

            return GetSessionStatus();
        }

        /// <summary>
        /// Saves the current session for auto-login: the credential's container name, its password
        /// as plain text (empty when it has none), and the default repository location.
        /// SessionTryAutoLogin reads the password back with PasswordFactory.FromPlainText. A
        /// default security that is not a credential with parameters, such as no session at all,
        /// only logs W5110-06.
        /// </summary>
        private void SessionPersist()
        {
            string pwd;

            var defaultrepository = Collections.DefaultRepository;

            if (Collections.DefaultSecurity is ICredential cred
                && cred.Parameters is { } p)
            {
                if (p.Password is not null)
                {
                    p.Password.GetPlainText(out pwd);
                }
                else
                {
                    pwd = "";
                }

                var settings = new AuthenticationSettings();
                settings.KeyContainer = p.Name!;
                settings.ProtectedPassword = pwd;
                settings.RepositoryURI = defaultrepository?.Location!;

                ChatHostSettingsManager.SaveAuthenticationSettings(settings);
            }
            else
            {
                Warning(true, "W5110-06: session settings were NOT persisted.");
            }
        }

        /// <summary>
        /// Clears both session defaults and returns the now-empty status. Stored auto-login
        /// settings are left in place, unlike SessionLogout.
        /// </summary>
        private SessionStatusResult SessionClear()
        {
            Collections.DefaultRepository = null;
            Collections.DefaultSecurity = null;

            return GetSessionStatus();
        }
        
        /// <summary>
        /// A null argument leaves the matching default unchanged, so this call never clears either
        /// value.
        /// </summary>
        private void SessionLoginApply(ISecurityContext? security, IRepositoryLocator? repository)
        {
            if (repository != null)
            {
                Collections.DefaultRepository = repository;
            }

            if (security != null)
            {
                Collections.DefaultSecurity = security;
            }
        }
        /// <summary>
        /// Restores a session from saved settings when auto-login is enabled. The session changes
        /// only when both a credential and a repository locator were obtained. However, a
        /// credential opened through PfxOpenCommon stays registered even when the repository is
        /// missing. The current session status is returned in every case.
        /// </summary>
        private SessionStatusResult SessionTryAutoLogin()
        {
            if (!Collections.IsAutoLoginEnabled)
            {
                Trace(true, $"R5110-01: auto-login is disabled.");
            }
            else
            {
                var auth = ChatHostSettingsManager.LoadAuthenticationSettings();

                if (auth != null)
                {
                    ISecurityContext? security = null;
                    IRepositoryLocator? repository = null;

                    Trace(ShowAuthSettings, "M4483-06: CHAT session LOGIN settings:", new { auth.KeyContainer, auth.RepositoryURI }.ToDebugString());

                    // Both the container name and the password are required; an empty stored
                    // password still passes this check.
                    if (auth.KeyContainer != null && auth.ProtectedPassword != null)
                    {
                        var parameters = new CredentialParameters
                        {
                            Name = auth.KeyContainer,
                            Password = PasswordFactory.FromPlainText(auth.ProtectedPassword),
                        };

                        security = PfxOpenCommon(parameters);
                    }

                    if (auth.RepositoryURI != null)
                    {
                        var locator = RM.GetRepositoryLocator(auth.RepositoryURI);
                        if (locator != null)
                        {
                            repository = locator;
                        }
                    }

                    if (security != null && repository != null)
                    {
                        SessionLoginApply(security, repository);
                    }
                }
                else
                {
                    Trace(Verbose, $"R5110-01: authentication-settings were NOT found.");
                }
            }

            return GetSessionStatus();
        }

        private void SessionClearAutoLogin()
        {
            ChatHostSettingsManager.ClearAuthenticationSettings();
        }

        /// <summary>
        /// Logs out in four steps: it clears stored settings, resets the identity client for the
        /// current security's common name when GetEntry returns one, runs the logout instruction,
        /// and then reports the session status that results.
        /// </summary>
        private async Task SessionLogout()
        {
            Trace(true, $"M4811-04: logout ...");

            var auth = ChatHostSettingsManager.ClearAuthenticationSettings();
            if (auth)
            {
                Trace(true, $"M4811-04: session settings cleared.");
            }

            // The false argument to GetEntry makes the null check meaningful; when no entry is
            // returned, the reset is skipped.
            var digidclient = DigidClientManager.GetEntry(Security.CommonName!, Server.Protection, false);
            if (digidclient != null)
            {
                await digidclient.Reset();
                Trace(true, $"M4811-04: digital identity was reset.");
            }

            var logout = new UserLogoutInstruction();
            await logout.ExecuteAsync(this);

            var result = GetSessionStatus();
            Trace(true, $"M4811-04: logout session status:", result.ToDebugString());

            AddResult(result);
        }

        /// <summary>
        /// Builds the list of login providers enabled by feature flags, in a fixed order: redirect
        /// login, PFX, credential import, key store. With no flags enabled the list is empty. The
        /// query parameters only feed the redirect provider's URI.
        /// </summary>
        private AuthenticationProviderListing AuthServiceListing()
        {
            var list = new List<AuthenticationProvider>();

            var authority = new Uri("https://auth-authority.example/auth");
            string client_id = "YOUR_CLIENT_ID";
            NameValueCollection query = new NameValueCollection();
            query.Add("client_id", client_id);
            query.Add("scope", "openid");

            // TrimStart removes every leading slash, so "/accept" and "//accept" both become
            // "accept" before being combined with the server location.
            var acceptorpath = ChatConfiguration.TokenAcceptorURI.TrimStart('/');
            var redirectURI = UriConverter.Combine(Server.Location, acceptorpath);

            query.Add("redirect_uri", redirectURI);

            var chatdeviceuserid = DeviceCertificateManager.DeviceCertificate.UserName;
            query.Add("device_cid", chatdeviceuserid);

            var service = ChatConfiguration.DigidServiceName;
            query.Add("service", service);

            if (ChatConfiguration.IsFeatureEnabled("authentication-bralera"))
            {
                var openidprovider = new AuthenticationProvider()
                {
                    Key = client_id,
                    Method = "redirect",
                    RedirectURI = authority.AddQueryParameters(query).ToString(),
                    Header = "{CHAT.R.AUTH.BRALERA.Header}",
                    Description = "{CHAT.R.AUTH.BRALERA.Description}",
                    Logo = "{CHAT.R.AUTH.BRALERA.Logo}",
                };

                Trace(this.Verbose, $"R4648-03: CUBE OpenID redirect {authority.ToString().Quote()} parameters:", openidprovider.ToDebugString(), query.ToDebugString());            

                list.Add(openidprovider);
            }

            if (ChatConfiguration.IsFeatureEnabled("authentication-pfx"))
            {
                var pfxprovider = new AuthenticationProvider()
                {
                    Key = "pfx",
                    Method = "pfx",
                    Header = "{CHAT.R.AUTH.PFX.Header}",
                    Description = "{CHAT.R.AUTH.PFX.Description}",
                    Logo = "{CHAT.R.AUTH.PFX.Logo}",
                };

                list.Add(pfxprovider);
            }

            if (ChatConfiguration.IsFeatureEnabled("authentication-import"))
            {
                var import = new AuthenticationProvider()
                {
                    Key = "user-import",
                    Method = "user-import",
                    Header = "{CHAT.R.Command.CredentialImport.Header}",
                    Description = "{CHAT.R.Command.CredentialImport.Description}",
                    Logo = "{CHAT.R.Command.CredentialImport.IconLarge}",
                };

                list.Add(import);
            }

            if (ChatConfiguration.IsFeatureEnabled("authentication-keystore"))
            {
                var kstore = new AuthenticationProvider()
                {
                    Key = "system-keystore",
                    Method = "keystore",
                    Header = "{CHAT.R.Authentication.KeyStore.Header}",
                    Description = "{CHAT.R.Authentication.KeyStore.Description}",
                    Logo = "{CHAT.R.Authentication.KeyStore.Icon}",
                };

                list.Add(kstore);
            }

            var result = new AuthenticationProviderListing
            {
                Providers = list,
            };

            return result;
        }

        /// <summary>
        /// Returns the default user's contact record from its cached manifest presentation. The two
        /// error codes mark different causes: E5002-13 when no session user exists, and E5002-15
        /// when the manifest yields no presentation or its properties are not a ContactRecord.
        /// </summary>
        private async Task GetProfileStatus()
        {
            var username = Collections.DefaultSecurity?.UserName;
            if (username != null)
            {
                var manifest = await ManifestCache.GetContactEntry(username);
                var model = PresentationFactory.GetModel(manifest);
                var view = model?.Presentation;                
                if (view != null)
                {
                    var contact = view.Properties as ContactRecord;
                    if (contact != null)
                    {
                        var result = new ContactCollection();
                        result.Records = new();
                        result.Records.Add(contact);

                        AddResult(result);
                        return;
                    }
                }

                throw new FileNotFoundException($"E5002-15: contact information was not found.");
            }

            throw new FileNotFoundException($"E5002-13: contact information was not found.");
        }

        /// <summary>
        /// Publishes a user manifest from the command's publication properties. It first reads the
        /// workspace status to find the master and catalog locations. The catalog location is
        /// passed with the second argument set to true.
        /// </summary>
        private async Task ProfilePublish()
        {
            if (Command.Properties is not PublicationProperties properties)
            {
                throw new ArgumentException("E5031-07: publication properties required.");
            }

            var workspace = await WorkspaceStatusRead();

            var publish = new PublishInstruction
            {
                Kind = ManifestKind.UserManifest,
                DisplayName = properties.DisplayName,
                Description = properties.Description,
                LogoURI = properties.LogoURI,                                    
            };

            // Both locations use the null-forgiving operator, so the workspace is expected to have
            // a master and a catalog repository configured.
            publish.WithRepository(workspace.MasterLocation!);
            publish.WithRepository(workspace.CatalogLocation!, true);

            await publish.ExecuteAsync(this);
        }

        /// <summary>
        /// Marks a notification as received. Nothing happens when the argument is not a
        /// NotificationIndication or no notification store is registered. The status-changed event
        /// is raised only when the store reports an actual change.
        /// </summary>
        private async Task NotificationReceived()
        {
            if (Command.Argument is NotificationIndication n && Collections.TryGetService<INotificationStore>(out var store))
            {
                var changed = await store.SetReceiptStatus(n.Kind!, n.Instance, NotificationReceiptStatus.Received);
                if (changed)
                {
                    await NotificationDispatcher.Raise("chat:notification:NotificationStatusChanged");
                }
            }            
        }

        /// <summary>
        /// Yields the four fixed template kinds. The static Lazy materialises them into an array
        /// once, on first use.
        /// </summary>
        private static IEnumerable<CollectionTemplateDescriptor> ValidateCollectionTemplates()
        {
            yield return new CollectionTemplateDescriptor("PrivateFolder");
            yield return new CollectionTemplateDescriptor("SharedFolder");
            yield return new CollectionTemplateDescriptor("ChatConversation");
            yield return new CollectionTemplateDescriptor("PublicationFrame");
        }

        /// <summary>
        /// Takes the command password as plain text. ValidateQualifiedPassword instead parses it
        /// and returns null when it is missing.
        /// </summary>
        private IPasswordHandle ValidatePassword()
        {
            return PasswordFactory.FromPlainText(Command.Password);
        }
        private IPasswordHandle? ValidateQualifiedPassword()
        {
            return Command.Password != null ? PasswordFactory.Parse(Command.Password) : null;
        }


        /// <summary>
        /// Accepts an identifier or an email-style name. The warning repeats the rejected value,
        /// while the thrown message does not include it.
        /// </summary>
        string ValidateUserName()
        {
            var username = Command.UserName!;

            if (!NameValidation.ValidateIdentifier(username) && !NameValidation.ValidateEmailName(username))
            {
                Warning(true, $"E4426-05: username argument {username.Quote()} was not accepted; identifier or email address required.");
                throw new ArgumentException("E4426-05: username argument not accepted; identifier required.");
            }

            return username;
        }

        /// <summary>
        /// A blank ConnectAs falls back to the server's default security. A name that is not
        /// registered throws E4978-15 rather than falling back.
        /// </summary>
        private ISecurityContext? ValidateConnectAs()
        {
            ISecurityContext? connectas = null;

            if (!string.IsNullOrWhiteSpace(Command.ConnectAs))
            {
                connectas = Server.Certificates.LookupContext(Command.ConnectAs, false);
                if (connectas == null)
                {
                    throw new ArgumentException("E4978-15: security context unavailable.");
                }
            }

            return connectas ?? Server.DefaultSecurity;
        }

        private IRepositoryLocator ValidateRepository()
        {
            return ValidateRepository(Command.Repository!);
        }

        /// <summary>
        /// Each field is created once in the constructor and evaluated on first read through its
        /// property.
        /// </summary>
        private readonly Lazy<string> _username;
        private readonly Lazy<IPasswordHandle> _password;
        private readonly Lazy<ISecurityContext?> _connectas;
        private readonly Lazy<IRepositoryLocator> _repository;

        /// <summary>
        /// Static, so every operation shares the same template array.
        /// </summary>
        private static readonly Lazy<CollectionTemplateDescriptor[]> _templates = new(() => ValidateCollectionTemplates().ToArray());

        private async Task UriInfo()
        {
            var result = await UriInfoRead(Command.URI!);
            AddResult(result);
        }
        /// <summary>
        /// Produces the same result as UriInfo through the same reader.
        /// </summary>
        private async Task UriInspect()
        {
            var result = await UriInfoRead(Command.URI!);
            AddResult(result);
        }
        /// <summary>
        /// Turns a valid user name into "cfs:user:&lt;name&gt;" and then requires an absolute URI;
        /// anything else throws E4626-20. It fills title, site and manifest data from the site-info
        /// cache when one exists, and falls back to a generic title chosen by scheme. It then
        /// attaches translated notifications and splits the URI into site and base parts.
        /// </summary>
        private async Task<UriInfoResult> UriInfoRead(string argument)
        {
            SiteInfo? info = default;

            if (UserNameValidator.IsValidUserName(argument))
            {
                argument = $"cfs:user:{argument}";
            }

            if (Uri.TryCreate(argument, UriKind.Absolute, out Uri? uri))
            {
                var result = new UriInfoResult()
                {
                    URI = uri.ToString(),
                };

                var cache = GetSiteInfoCache(true);
                if (cache != null)
                {
                    info = await cache.GetSiteInfo(uri);

                    result.Title = info.title;
                    result.SiteName = info.site_name;
                    result.Description = info.description;
                    result.SiteName = info.site_name;
                    result.ImageURI = info.image!;
                    result.ManifestKind = info.type;

                    var manifestref = info.type;
                    if (manifestref?.StartsWith("dorleria:psr:") == true)
                    {
                        // The prefix checked above is 13 characters long, so [13..] keeps what
                        // follows it; a type ending in "Contact" gives "{CHAT.R.Contact.Icon}".
                        result.IconRID = "{CHAT.R." + manifestref[13..] + ".Icon}";
                    }

                    result.Elements = info.Elements;                    
                }
                else
                {
                    if (uri.Scheme == "cfs")
                    {
                        result.Title = "Application Action URI";
                    }
                    else
                    {
                        result.Title = "Some URI";
                    }
                }

                // Translation receives Command.URI as given, not the rewritten cfs:user form of
                // the argument.
                var notifications = await NotificationDispatcher.Translate(Command.URI!);
                result.Infos = notifications.Select(ConvertNotification).ToList();

                switch (uri.Scheme)
                {
                    case "http":
                    case "https":

                        // An https URI on port 8443 with path /a/b and a query gives a SiteURI of
                        // scheme, host and ":8443", and a BaseURI of scheme, host, port and /a/b
                        // with the query dropped. The default port is omitted.
                        result.SiteURI = uri.Scheme + "://" + uri.Host + (uri.IsDefaultPort ? "" : ":" + uri.Port);
                        result.BaseURI = uri.GetLeftPart(UriPartial.Path);
                        break;

                    default:
                        // For other schemes the whole URI is the site and the publication URI,
                        // while BaseURI still drops any query and fragment.
                        result.SiteURI = uri.ToString();
                        result.PublicationURI = uri.ToString();
                        result.BaseURI = uri.GetLeftPart(UriPartial.Path);
                        break;
                }

                Trace(Verbose, $"M4627-01: URI site info {UriConverter.GetDisplayUrl(uri)}:", info?.ToDebugString(), info?.Properties?.ToDebugString(), result.ToDebugString());

                return result;
            }

            throw new ArgumentException($"E4626-20: URI malformed or missing.");
        }
    }
}
