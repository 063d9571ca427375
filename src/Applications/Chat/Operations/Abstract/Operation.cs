/*
 * A shared base for chat operations. Path, template, manifest entry, security, dashboard and DAV
 * info are each computed lazily on first use from values set through SetLogicalPath and
 * SetTemplate. A subclass must set those before it first reads the matching property. The class
 * also acts as a silent, non-interactive IInstructionContext over the operation's workspace, and
 * many shell members throw NotSupportedException. Other helpers cover gated logging, collection
 * status lookup, dashboard usage reports, and converting ACLs and notifications into sharing and
 * indication objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DORLERIA;
using DORLERIA.Collections;
using DORLERIA.Collections.Data;
using DORLERIA.Dashboard;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Notifications;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Shell;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Data;
using DORLERIA.Shell.Model;
using DORLERIA.Validation;
using DORLERIA.Web.DAV;
using Applications.Chat.Data;
using Applications.Chat.Data.Abstract;
using Applications.Chat.Manifest;
using Applications.Chat.Services;
using Common;
using Communication.Interfaces;
using CFS.Commands.Database;
using Security.Context;

namespace Applications.Chat.Operations.Abstract
{
    ///////////////////////////////////////////////////////////////////////// 

    internal abstract class Operation : IOperation,
        DORLERIA.Shell.Abstract.IInstructionContext
    {
        ///////////////////////////////////////////////////////////////////// 

        private string _logicalpath;
        /// <summary>
        /// This is the raw template text from SetTemplate. It is read only when Template is first
        /// accessed.
        /// </summary>
        private string _giventemplate;
        private readonly Lazy<ManifestTemplateXmlDocument> _templatedom;
        /// <summary>
        /// The Lazy holds a Task, so the cache lookup starts once and every later await of Manifest
        /// shares that same task and its result or failure.
        /// </summary>
        private readonly Lazy<Task<IManifestEntry>> _manifestentry;
        private readonly Lazy<IDashboardManager> _dashboard;
        /// <summary>
        /// Whatever DefaultSecurity is on first access is cached for the rest of the operation.
        /// </summary>
        private readonly Lazy<ISecurityContext> _security;
        private readonly Lazy<IAONDAVObject> _info;
        private readonly Lazy<string> _template;
        private readonly Lazy<string[]> _path;
        /// <summary>
        /// Set by SetShouldTrace, this forces ShouldTrace to true whatever the trace flags say.
        /// </summary>
        private bool _shouldtraceexplicit;

        /// <summary>
        /// These are the path segments of the workspace contacts container.
        /// </summary>
        protected static readonly string[] ContactsPath = new string[] { "@", "contacts" };

        ///////////////////////////////////////////////////////////////////// 

        protected class CollectionInfo
            {
            /// <summary>
            /// Filled by GetContainingCollection. Entry is the collection that holds the path,
            /// RelativePath is the part of the path below that collection, and Manifest is the
            /// manifest of the collection's root entry.
            /// </summary>
            public ICollectionManagerEntry Entry;
            public string[] RelativePath;
            public IPublicationManifest Manifest;
            }

        ///////////////////////////////////////////////////////////////////// 

        public virtual string ActionCode { get { return "unspecified"; } }

        public abstract Task Execute();

        public virtual string CommandName { get { return "unknown"; } }

        /// <summary>
        /// Always non-null, because the constructor rejects null.
        /// </summary>
        public OperationContext Context { get; }

        protected ICollectionManager Collections
            {
            get { return Context.Collections; }
            }

        protected IDashboardManager Dashboard
            {
            get { return _dashboard.Value; }
            }

        protected IAONDAVObject Info
            {
            get { return _info.Value; }
            }

        protected Task<IManifestEntry> Manifest
            {
            get { return _manifestentry.Value; }
            }

        protected IManifestCache ManifestCache
            {
            get { return Collections.ManifestCache; }
            }

        public string OperationName
            {
            get
                {
                // The name is the type name with TrimPrefix("Chat") and TrimSuffix("Operation")
                // applied, then upper-cased.
                return GetType()
                    .Name
                    .TrimPrefix("Chat")
                    .TrimSuffix("Operation")
                    .ToUpper();
                }
            }

        protected string[] Path
            {
            get { return _path.Value; }
            }

        protected RepositoryManager RM
            {
            get { return RepositoryManager.Instance; }
            }

        protected ISecurityContext Security
            {
            get { return _security.Value; }
            }

        protected ChatServer Server
            {
            get { return Context.Server; }
            }

        protected string Template
            {
            get { return _template.Value; }
            }

        protected virtual string UserName
            {
            // Falls back to "anonymous" when there is no security context or it has no user name.
            get { return this.Security?.UserName ?? "anonymous"; }
            }

        ///////////////////////////////////////////////////////////////////// 

        public bool WantsOutput
            {
            get { return false; }
            }

        ///////////////////////////////////////////////////////////////////// 

        public Operation(OperationContext context)
            {
            // Only the lazy holders are wired here and no validation runs. Failures in path,
            // template or manifest resolution therefore surface at first use, not at construction.
            Context = context ?? throw new ArgumentNullException(nameof(context));
            _path = new Lazy<string[]>(ValidatePath);
            // The closure reads _giventemplate when Template is first accessed, so SetTemplate has
            // effect only if called before then.
            _template = new Lazy<string>(() => ValidateTemplate(_giventemplate));
            _templatedom = new Lazy<ManifestTemplateXmlDocument>(ValidateTemplateDOM);
            _manifestentry = new Lazy<Task<IManifestEntry>>(ValidateManifestEntry);
            _dashboard = new Lazy<IDashboardManager>(ValidateDashboardManager);
            _security = new Lazy<ISecurityContext>(ValidateSecurity);
            _info = new Lazy<IAONDAVObject>(ValidateInfo);
            }

        ///////////////////////////////////////////////////////////////////// 

        public override string ToString()
            { return GetType().Name; }

        public virtual string ToDebugString()
            {
            // ActionCode returns "unspecified" in this class, so the null branch applies only to a
            // subclass that overrides it to return null.
            return 
                GetType().Name +
                (ActionCode == null ? "" : 
                " (" + ActionCode + ")");
            }

        ///////////////////////////////////////////////////////////////////// 

        protected virtual bool Verbose
            {
            get { return ClassTrace.IsTraceEnabled(GetType()); }
            }

        protected virtual bool ShowSummary
            {
            get
                {
                // Summary tracing is on when the concrete operation's class tracing is enabled or
                // the general chat operation flag is set.
                return Verbose || 
                    ClassTrace.IsTraceEnabled(
                        typeof(Diagnostics.ChatOperationTraceFlag));
                }
            }

        protected virtual bool ShowWarnings
            {
            get
                {
                return Verbose || 
                    ClassTrace.IsTraceEnabled(
                        typeof(Diagnostics.ChatOperationErrorsTraceFlag));
                }
            }

        protected virtual bool ShowValidation
            {
            get
                {
                // Unlike summaries and warnings, validation tracing ignores Verbose and depends
                // only on its own flag.
                return ClassTrace.IsTraceEnabled(
                    typeof(Diagnostics.ChatOperationValidationTraceFlag));
                }
            }

        ///////////////////////////////////////////////////////////////////// 

        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
            {
            if (condition == true)
                {
                // The header pads the operation's ToString, which is its type name, left-aligned
                // to 30 characters so messages line up.
                Log.Create(severity)
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
                }
            }

        protected void Trace(bool condition, string message, params object[] data)
            {
            if (condition == true)
                {
                Log.CreateDebug()
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
                }
            }

        protected void Warning(bool condition, string message, params object[] data)
            {
            if (condition == true)
                {
                Log.CreateWarning()
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
                }
            }

        protected void Check(bool condition, string message = null)
            {
            if (!condition)
                {
                // A failed check without a message throws the generic code M4384-01.
                throw new ApplicationException(message ?? "M4384-01: CHAT operation check.");
                }
            }

        protected bool ShouldTrace(Exception error)
            {
            // Trace when explicitly requested or when summaries are on; when only warnings are on,
            // trace only operations that failed.
            return _shouldtraceexplicit ||
                ShowSummary ||
                (error != null && ShowWarnings);
            }

        protected virtual void SetShouldTrace()
            {
            _shouldtraceexplicit = true;
            }

        protected void TraceResult(
            ChatCommand command,
            Exception error,
            string tag,
            string affix = null,
            LogSeverity defaultseverity = LogSeverity.debug)
            {
            // A failure always logs at warning severity; otherwise defaultseverity is used. For
            // example, tag "END" and a successful "send/post" gives "END: CHAT operation
            // send/post" padded to 36 characters, then " completed:". command must be non-null
            // because its OriginatorTag is read.
            Log.Create(
                    (error == null ?
                        defaultseverity :
                        LogSeverity.warning))
                .WithHeader(
                    tag +
                    ": CHAT operation " +
                    (CommandName + "/" + ActionCode).PadRight(36) +
                    (command.OriginatorTag == null ?
                        "" :
                        (" from " + command.OriginatorTag)) +
                    (error != null ?
                        (" failed [" + error.GetType().Name + "]") :
                        " completed") +
                    (affix != null ?
                        (" " + affix) :
                        null) +
                    ":")
                .WithFormattedData(command)
                .WithFormattedData(Context.Result)
                .WithExceptionData(error)
                .Submit();
            }

        ///////////////////////////////////////////////////////////////////// 

        private IAONDAVObject ValidateInfo()
            {
            //
            // Lookup the DAV-FS object that matches the given path:
            // Null is ok; simply means there's no target resource .
            //
            IAONDAVObject result =
                (IAONDAVObject)Server
                .FileSystem
                .GetSingle(
                    this.Path, 
                    false);
            // Reading Path here triggers path validation if it has not run yet, so a bad URI
            // scheme surfaces through Info as well.
            Trace(ShowValidation,
                $"M4383-71: using info [{result}].");
            return result;
            }

        private IDashboardManager ValidateDashboardManager()
            {
            IDashboardManager result = null;
            if (Collections.TryGetService<IDashboardManager>(out result))
                {
                Trace(Verbose,
                    $"M4958-15: using dashboard manager [{result?.ToString()}].");
                }
            else
                {
                // The missing manager is logged whatever the trace flags are. The null result
                // makes ReportToDashboard do nothing.
                Warning(true,
                    $"W4975-04: dashboard manager unavailable.");
                }
            return result;
            }

        private string GetURIScheme(string argument)
            {
            // Matches leading word characters plus a colon: "chat:message-drafts" yields "chat:",
            // while "@/contacts" yields an empty string because "@" is not a word character.
            Regex regex = new Regex(@"^[\w]+\:");
            var m = regex.Match(argument);
            if (!m.Success)
                { return string.Empty; }
            return m.Value;
            }

        private string TranslateChatURI(string argument)
            {
            // "message-drafts" is the only chat URI accepted. It maps to a new random file name
            // under @/messages/drafts, produced once per operation because Path is cached.
            if (argument == "message-drafts")
                {
                return "@/messages/drafts/" + PublicationOperations.CreateRandomFileName();
                }
            throw new NotSupportedException("E4543-05: chat URI " + argument.Quote() + " was not supported.");
            }

        private string[] ValidatePath()
            {
            // A null or blank logical path leaves this empty array, which is the workspace root.
            var result = new string[] { };
            var u = this._logicalpath;
            if (!string.IsNullOrWhiteSpace(u))
                {
                var sn = GetURIScheme(u);
                // Both the scheme and its colon are removed before the rest is parsed.
                u = u.Substring(sn.Length);
                switch (sn)
                    {
                    case "chat:":
                        // The translated chat URI is then parsed like a plain workspace path.
                        u = TranslateChatURI(u);
                        goto case "dorleria:";
                    case "":
                    case "dorleria:":
                    case null:
                        result = PathBuilder.Parse(u).ToArray();
                        break;
                    default:
                        // Any scheme other than chat, dorleria or none is rejected here, and the
                        // Lazy holding the path will rethrow this on every later access.
                        throw new NotSupportedException("E4543-03: URI scheme " + sn.Quote() + " was not supported.");
                    }
                }
            Trace(ShowValidation,
                $"M4383-11: using workspace-uri " + result.ToRootedPath().Quote() + ".");
            return result;
            }

        protected string ValidateTemplate(string argument)
            {
            // Surrounding whitespace is removed, and null stays null.
            return argument?.Trim();
            }

        private ManifestTemplateXmlDocument ValidateTemplateDOM()
            {
            // Opening the template DOM reads Template, so it reflects whatever SetTemplate stored
            // before Template was first used.
            return ManifestTemplateXmlDocument.OpenTemplate(this.Template);
            }

        private async Task<IManifestEntry> ValidateManifestEntry()
            {
            return await ManifestCache.GetEntry(Path);
            }

        protected virtual ISecurityContext ValidateSecurity()
            {
            return Collections.DefaultSecurity;
            }

        protected virtual IRepositoryLocator ValidateRepository(string location)
            {
            // A blank location yields null instead of asking the repository manager.
            return !string.IsNullOrWhiteSpace(location) ?
                RM.GetRepositoryLocator(location) : null;
            }

        ///////////////////////////////////////////////////////////////////// 

        protected void SetLogicalPath(string uri)
            {
            // Has effect only before Path is first read, because the parsed result is cached for
            // the operation's lifetime.
            _logicalpath = uri;
            }

        protected void SetTemplate(string template)
            {
            _giventemplate = template;
            }

        protected async Task<IManifestEntry> GetManifestEntry()
            {
            return await Manifest;
            }

        protected void AddResult(
            object result)
            {
            Context.AddResult(result);
            }

        protected async Task<MountTableRecord> GetCollectionMountRecord(string colluri)
            {
            MountTableRecord result = null;
            // Without a mount manager, or with no matching record, the result is null. When
            // several records match, the first is used.
            var mm = Collections.TryGetService<IMountManager>();
            if (mm != null)
                {
                var query = new MountTableQuery();
                query.CollectionURI = colluri;
                result = 
                    (await mm.ReadMountRecords(query)).FirstOrDefault();
                }
            return result;
            }

        protected async Task<CollectionStatus> GetCollectionStatus(
            string colluri, IRepositoryLocator repository = null)
            {
            // The caller's repository wins; otherwise the workspace default is used. Having
            // neither is an error, even though only the last branch below uses it.
            repository = repository ?? Collections.DefaultRepository;
            if (repository == null)
                {
                throw new ArgumentException("E4942-11: repository required.");
                }
            // The URI is normalized first, so the mount-table query, the workspace lookup, the
            // security probe and the returned CollectionURI all use the same form.
            colluri =
                CollectionUriValidator
                .NormalizeCollectionURI(colluri)
                .ToString();

            var match =
                await GetCollectionMountRecord(colluri);

            var r =
                new Data.CollectionStatus();
            r.CollectionURI = colluri;

            var entry =
                this.Collections.OpenCollectionURI(colluri);

            MountState mountstate;

            PresentationModel presentationmodel;
            // Precedence is a ready collection in the workspace, then a mount-table record, then a
            // probe for the collection's security container.
            if (entry != null && entry.IsReady)
                {
                //
                // The collection is actually in the workspace...
                //
                mountstate = MountState.Mounted;
                r.DbgFlow = "collection-mounted";
                r.IsMounted = true;
                r.MountPath = entry.PresentationPath.ToRootedPath();
                r.ActorUserName = entry.Security?.UserName;
                // A collection can be mounted in the workspace without appearing in the mount
                // table, so this is reported separately.
                r.IsInMountTable = (match != null);
                var manifestentry =
                    await this
                    .ManifestCache
                    .GetEntry(entry.PresentationPath);
                presentationmodel =
                    PresentationFactory.GetModel(manifestentry);
                r.ACL = presentationmodel.AccessControl;
                var manifest = manifestentry.Manifest;
                if (manifest != null)
                    {
                    r.ManifestKind = manifest.ManifestKindText;
                    r.DisplayName = manifest.DisplayName;
                    r.Description = manifest.Description;
                    }
                }
            else if (match != null)
                {
                //
                // We know it's a thing but it's not in the workspace...
                //
                mountstate = match.MountState;
                r.DbgFlow = "collection-known";
                // IsMounted follows the recorded state. State below also copies it, so a record in
                // another state is still reported as known.
                r.IsMounted = match.MountState == MountState.Mounted;
                r.ActorUserName = match.ActorUserName;
                r.MountPath = match.MountPath;
                r.IsInMountTable = true;
                r.ManifestKind = match.ManifestKind;
                r.DisplayName = match.DisplayName;
                r.Description = match.Description;
                }
            else
                {
                //
                // We can check to see if the collection's security container 
                // is there...
                //
                ICollectionSecurity security;
                try
                    {
                    security = await 
                        DORLERIASecurityOperations.AcquireCollectionSecurity(
                            Security, colluri, repository,
                            share: false);
                    }
                catch (System.IO.FileNotFoundException)
                    {
                    // Only a missing security container counts as not found. Other exceptions from
                    // the probe propagate to the caller.
                    security = null;
                    }
                if (security != null)
                    {
                    r.DbgFlow = "collection-has-security";
                    // A security container exists, so the collection can be mounted even though
                    // nothing about it is recorded.
                    mountstate = MountState.Available;
                    }
                else
                    {
                    r.DbgFlow = "collection-not-found";
                    mountstate = MountState.Unavailable;
                    }
                }

            r.State = mountstate;
            return r;
            }

        protected async Task<CollectionInfo> GetContainingCollection(
            string[] path = null)
            {
            var r = new CollectionInfo();
            // Defaults to the operation's own Path, which triggers path validation if it has not
            // run.
            path = path ?? this.Path;
            var collection = this.Collections.OpenCollection(path);
            r.Entry = collection;
            // For example, path ["@","team","notes","a"] inside a collection presented at
            // ["@","team"] gives RelativePath ["notes","a"].
            r.RelativePath = path.Skip(collection.PresentationPath.Length).ToArray();
            var entry = await ManifestCache.GetEntry(collection.PresentationPath);
            r.Manifest = entry.Manifest;
            return r;
            }

        protected void ReportToDashboard(ItemUsageEvent code)
            {
            // Without a dashboard manager the report is dropped. Reading Dashboard on first use
            // logs the W4975-04 warning.
            var dm = this.Dashboard;
            if (dm != null)
                {
                var r = new ItemUsageReport();
                r.URI = this.Path.ToRootedPath();
                r.Event = code;
                dm.ReportItemUsage(r);
                }
            }

        protected async Task DecoratePathSegmentList(ChatPathSegmentList argument)
            {
            var sd = new PathSegmentListDecorator(ManifestCache);
            await sd.Decorate(argument);
            return;
            }

        protected SiteInfoCache GetSiteInfoCache(bool nothrow = false)
            {
            SiteInfoCache result;
            // A site info cache needs a DORLERIAWorkspace that offers an IPublicationManager. The
            // factory passes that manager to the cache it creates.
            var aws = this.Collections as DORLERIAWorkspace;
            if (aws != null &&
                aws.TryGetService<IPublicationManager>(
                    out IPublicationManager pm))
                {
                result = aws.GetExtension<SiteInfoCache>(c => new SiteInfoCache(pm));
                }
            else if (!nothrow)
                {
                throw new NotSupportedException("E4872-08: workspace required.");
                }
            else
                {
                result = null;
                }
            return result;
            }

        ///////////////////////////////////////////////////////////////////// 

        ICertificateManager IInstructionContext.Certificates
            {
            get { return this.Collections.Certificates; }
            }

        ICollectionManager IInstructionContext.Collections
            {
            get { return this.Collections; }
            }

        bool IInstructionContext.IsInteractiveShell
            {
            // This context is fixed as non-interactive, silent and already having a workspace, so
            // instructions run through it never prompt.
            get { return false; }
            }

        bool IInstructionContext.IsSilent
            {
            get { return true; }
            }

        bool IInstructionContext.IsWorkspaceCreated
            {
            get { return true; }
            }

        bool IInstructionContext.WasTerminated { get; set; }

        DORLERIAShellProgram IInstructionContext.Parent
            {
            get
                {
                // Instructions that need the parent shell program cannot run through this context.
                throw new NotSupportedException(
                    "E4528-05: TODO: bad [DORLERIAShellProgram] reference.");
                }
            }

        IAONProtectionService IInstructionContext.Protection
            {
            get { return this.Collections.Protection; }
            }

        IFileSystemProjector IInstructionContext.GetProjector(
            bool local, bool nothrow, 
            string colluri, string mountpath)
            {
            // Only the default workspace projector is available. Any specific collection or mount
            // path, or a local file system, is refused.
            if (colluri != null || mountpath != null)
                {
                throw new NotSupportedException("E5120-17: @GetProjector: unsupported parameters.");
                }

            IFileSystemProjector result;
            if (!local)
                {
                result = new DORLERIAWorkspaceProjector(Collections);
                }
            else
                {
                throw new NotSupportedException("E4528-07: local file-system not supported.");
                }
            return result;
            }

        IFileSystemReplication IInstructionContext.GetReplication()
            {
            throw new NotSupportedException();
            }

        IRepositoryLocator IInstructionContext.GetRepository(
            string uri, bool required)
            {
            IRepositoryLocator result;
            // A null URI means the workspace default; otherwise the locator comes from the global
            // repository manager.
            if (uri == null)
                {
                result = this.Collections.DefaultRepository;
                }
            else
                {
                result = DORLERIA.Repositories.RepositoryManager.Instance.GetRepositoryLocator(uri);
                }
            if (required && result == null)
                {
                throw new ArgumentException("E4959-08: repository required.");
                }
            return result;
            }

        void IInstructionContext.SetSecurity(ShellSecurityParameters sp)
            {
            throw new NotSupportedException();
            }

        void IInstructionContext.SetSecurity(ISecurityContext security)
            {
            // This changes the workspace default. This operation's Security keeps the context it
            // cached on first access.
            this.Collections.DefaultSecurity = security;
            }

        /// <summary>
        /// Trace flag requests from instructions are ignored.
        /// </summary>
        void IInstructionContext.SetTraceFlags(bool enable, params string[] flags)
            {
            }

        ISecurityContext IInstructionContext.GetSecurity(
            string username, bool required)
            {
            ISecurityContext result;
            // A null user name means the workspace default. Otherwise the certificate manager
            // looks up the user without prompting.
            if (username == null)
                {
                result = this.Collections.DefaultSecurity;
                }
            else
                {
                result = this.Collections.Certificates.LookupContext(
                    username, promptIfNecessary: false);
                }
            if (required && result == null)
                {
                throw new ArgumentException("E4959-07: security context required.");
                }
            return result;
            }

        void IInstructionContext.Print(string text, LogSeverity severity)
            {
            // Blank text is dropped, and an unspecified severity is logged as network.
            if (!string.IsNullOrWhiteSpace(text))
                {
                severity = severity == LogSeverity.unspecified ?
                    LogSeverity.network : severity;
                Log.Create(severity)
                    .WithHeader(text)
                    .Submit();
                }
            }


        string IInstructionContext.GetURI(DORLERIA.Shell.Model.PathSpecModel pathspec)
            {
            throw new NotSupportedException();
            }

        DORLERIA.Repositories.IRepositoryAccessContext IInstructionContext.GetRAC(
            ISecurityContext security)
            {
            throw new NotSupportedException();
            }

        string IInstructionContext.ReadPasswordFromConsole(string prompt)
            {
            throw new NotSupportedException();
            }

        /// <summary>
        /// Repository changes requested by instructions are ignored.
        /// </summary>
        void IInstructionContext.SetRepository(IRepositoryLocator repository)
            {
            }

        ///////////////////////////////////////////////////////////////////// 

        protected DORLERIA.Publications.SharingGroup ConvertToSharingGroup(
            AccessControlCollection acl)
            {
            // Each ACL entry becomes one participant, with its role from ConvertToParticipantRole.
            return
                new SharingGroup()
                .WithParticipants(
                    acl.Entries.Select(ConvertParticipant));
            }

        protected SharingParticipant ConvertParticipant(
            Data.AccessControlEntry a)
            {
            return new SharingParticipant(
                a.UserName,
                ConvertToParticipantRole(a));
            }

        protected SharingRole ConvertToParticipantRole(Data.AccessControlEntry a)
            {
            var permission = a.Permission;
            SharingRole result;
            // Matching is exact and case-sensitive. Any other value, such as "write" or "Read",
            // becomes Contributor and logs a warning.
            switch (permission)
                {
                case "recipient":
                    result = SharingRole.Recipient;
                    break;
                case "read":
                    result = SharingRole.Reader;
                    break;
                case "owner":
                    result = SharingRole.Owner;
                    break;
                default:
                    result = SharingRole.Contributor;
                    Warning(true, $"R4545-07: @ConvertToParticipantRole: {permission} => {result} defaulted.");
                    break;
                }
            return result;
            }

        protected static NotificationIndication ConvertNotification(
            INotificationInfo info)
            {
            var result = new NotificationIndication();
            result.Kind = info.Kind;
            result.Instance = info.Instance;
            result.Content = info.Content;
            result.EventTime = info.EventTime;
            result.ReceiptStatus = info.Status.ToString();
            // Actions holds the notification's own action list when one exists, and
            // "NotificationReceived" always comes last.
            result.Actions = new List<object>();
            result.Parameters = info.Parameters;
            if (info.Actions != null)
                {
                result.Actions.Add(
                    new ActionCommandIDList
                        {
                        SList = info.Actions
                        });
                }
            result.Actions.Add(
                new ActionCommandIDList
                    {
                    SList = "NotificationReceived"
                    });
            if (info.Header != null)
                {
                result.Header = info.Header;
                result.Body = info.Body;
                }
            else
                {
                // Without a header, a placeholder key plus the bold kind is shown and Body stays
                // unset.
                result.Header =
                    "{CHAT.R.Notification.Unknown} " +
                    "<b>" + info.Kind + "</b>";
                }
            return result;
            }
        
        }

    }
