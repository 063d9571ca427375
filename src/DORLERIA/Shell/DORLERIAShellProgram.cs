using System.Security.Cryptography.X509Certificates;
using System.Text;
using Common;
using Communication.Server.HTTP;
using Communication.Server.RSH4581;
using DORLERIA.Collections;
using DORLERIA.Configuration;
using DORLERIA.FileSystems;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Data;
using DORLERIA.Shell.Model;
using Security.Context;
using Security.P4363;

namespace DORLERIA.Shell
{
    /// <summary>
    /// The DORLERIA shell: Run takes the settings as <c>Name=value</c> arguments, starts what they
    /// name, then runs the commands typed on standard input, a line each, until a command ends
    /// the session or the input ends. The remote shell runs its commands through ExecuteAsync as
    /// well, one command at a time.
    /// </summary>
    public class DORLERIAShellProgram : IInstructionContext, IDisposable
    {
        /// <summary>
        /// Settings that no code of the program reads: they are reported and skipped.
        /// </summary>
        private static readonly string[] UnreadSettings =
        {
            nameof(DORLERIAShellParameters.CollectionURI), nameof(DORLERIAShellParameters.CollectionManagerClass),
            nameof(DORLERIAShellParameters.LogDestination), nameof(DORLERIAShellParameters.ProjectDirectory),
            nameof(DORLERIAShellParameters.EnableLibraryBuild),
            nameof(DORLERIAShellParameters.Application),
            nameof(DORLERIAShellParameters.DebugOption),
            nameof(DORLERIAShellParameters.ProgramName)
        };

        /// <summary>
        /// The instructions that are shell commands: the command word is the class name less
        /// <c>Instruction</c>, in any case.
        /// </summary>
        private static readonly Type[] InstructionTypes =
        {
            typeof(CollectionMountInstruction), typeof(CollectionUnMountInstruction), typeof(CopyInstruction), typeof(DeleteInstruction),
            typeof(PublishInstruction), typeof(RepositoryListingInstruction), typeof(RepositoryControlInstruction),
            typeof(UserCreateInstruction), typeof(UserLoginInstruction), typeof(UserLogoutInstruction), typeof(UserExportInstruction),
            typeof(UserImportInstruction)
        };

        /// <summary>
        /// One command at a time, whether from standard input or the remote shell, because _output
        /// and _wasTerminated are shared by all commands.
        /// </summary>
        private readonly SemaphoreSlim _commandLock = new SemaphoreSlim(1, 1);

        private RemoteShellServer _remoteShell;

        private HTTPServer _server;

        private DORLERIAWorkspace _workspace;

        /// <summary>
        /// What the running command printed, when its output is wanted.
        /// </summary>
        private StringBuilder _output;

        /// <summary>
        /// Set by a command through IInstructionContext.WasTerminated, and reset before each
        /// command.
        /// </summary>
        private bool _wasTerminated;

        public DORLERIAShellParameters Parameters { get; } = new DORLERIAShellParameters();

        public override string ToString()
        {
            return GetType().Name;
        }

        public int Run(string[] args)
        {
            // Bound first, so that every later step reads the parsed settings.
            ShellCommandBinder.Bind(Parameters, args);
            // Trace flags are set before the other startup steps, so those steps can be traced.
            // "A, B" gives the flags A and B.
            SetTraceFlags(true, (Parameters.TraceFlags ?? string.Empty).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
            foreach (string name in UnreadSettings)
            {
                // Reflection needs each listed name to be a field of DORLERIAShellParameters; a
                // property or a missing name makes GetField return null and throws.
                if (typeof(DORLERIAShellParameters).GetField(name).GetValue(Parameters) != null)
                {
                    Log.CreateWarning().WithHeader("W5328-02: setting " + name + " is read by no code of the program, ignored.").Submit();
                }
            }
            if (Parameters.SettingsDirectory != null)
            {
                // The folder is created if missing, and its full path is stored.
                DORLERIAConfiguration.SettingsDirectory = Directory.CreateDirectory(Parameters.SettingsDirectory).FullName;
            }
            if (Parameters.SecurityDirectory != null)
            {
                DORLERIAConfiguration.SecurityDirectory = Directory.CreateDirectory(Parameters.SecurityDirectory).FullName;
            }
            if (Parameters.LocalCacheDirectory != null)
            {
                RepositoryManager.Instance.LocalCacheDirectory = Directory.CreateDirectory(Parameters.LocalCacheDirectory).FullName;
            }
            if (Parameters.ContainerLocation != null)
            {
                // Must come before RepositoryURI and SecurityFile, which reach the workspace
                // through Workspace; without a ContainerLocation those steps throw.
                _workspace = new DORLERIAWorkspace(Parameters.ContainerLocation);
            }
            if (Parameters.RepositoryURI != null)
            {
                Workspace.DefaultRepository = RepositoryManager.Lookup(Parameters.RepositoryURI);
            }
            if (Parameters.SecurityFile != null)
            {
                // Logs in before any server starts, so the server sees the logged-in user. A null
                // SecurityPassword is passed on as it stands.
                new UserLoginInstruction { UserName = Parameters.SecurityFile, Password = PasswordFactory.FromPlainText(Parameters.SecurityPassword) }.ExecuteAsync(this).GetAwaiter().GetResult();
            }
            if (Parameters.ServerClass != null)
            {
                StartServer();
            }
            // Only the text "true", in any case, turns on the remote shell; any other value leaves
            // it off.
            if (string.Equals(Parameters.EnableRemoteShell, "true", StringComparison.OrdinalIgnoreCase))
            {
                string address = Parameters.ServerAddress ?? "127.0.0.1";
                _remoteShell = new RemoteShellServer(new DORLERIARemoteShellService(this));
                // Needs ServerPort; a missing or non-numeric port makes int.Parse throw and stops
                // Run.
                _remoteShell.Start(address, int.Parse(Parameters.ServerPort));
                Log.Create(LogSeverity.information).WithHeader("M5305-08: remote shell listening on {0}:{1}.", address, Parameters.ServerPort).Submit();
            }
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                // Blocks until the command ends; errors come back in the result and never end the
                // loop.
                ShellCommandResult result = ExecuteAsync(new ShellCommandParameters { CommandText = line, WantOutput = true }).GetAwaiter().GetResult();
                if (!string.IsNullOrEmpty(result.Content))
                {
                    Console.Out.WriteLine(result.Content);
                }
                if (result.SessionTerminated)
                {
                    break;
                }
            }
            // Always 0, whether the loop ended on exit or at the end of input.
            return 0;
        }

        /// <summary>
        /// The server named by ServerClass, over the workspace; https when a certificate is given.
        /// </summary>
        private void StartServer()
        {
            // The type must be an HTTPServer with a constructor that takes the workspace, which is
            // null without ContainerLocation.
            Type type = Parameters.ServerClass.Resolve(null);
            if (!typeof(HTTPServer).IsAssignableFrom(type))
            {
                throw new ArgumentException("E5304-02: server class " + type.FullName.Quote() + " is not an HTTP server.");
            }
            X509Certificate2 certificate = Parameters.ServerCertificate == null ? null
                : X509CertificateLoader.LoadPkcs12FromFile(Parameters.ServerCertificate, Parameters.ServerCertificatePassword);
            _server = (HTTPServer)Activator.CreateInstance(type, _workspace);
            _server.Start(Parameters.ServerAddress ?? "127.0.0.1", int.Parse(Parameters.ServerPort), certificate, Parameters.HostName);
            Log.Create(LogSeverity.information).WithHeader("M5304-03: listening on {0}.", _server.Location).Submit();
        }

        /// <summary>
        /// Runs one command line. An error does not escape: it is the result's Error, and its
        /// summary the result's Content.
        /// </summary>
        public async Task<ShellCommandResult> ExecuteAsync(ShellCommandParameters parameters)
        {
            // Waited before the try, so the finally releases the semaphore only after it was
            // taken.
            await _commandLock.WaitAsync();
            try
            {
                ShellCommandResult result = new ShellCommandResult();
                List<string> tokens = ShellCommandBinder.Tokenize(parameters.CommandText);
                if (tokens.Count == 0)
                {
                    // A blank line does nothing, but still takes and releases the lock.
                    return result;
                }
                // "exit" is checked before the command lookup, so no instruction can take its
                // place.
                if (string.Equals(tokens[0], "exit", StringComparison.OrdinalIgnoreCase))
                {
                    result.SessionTerminated = true;
                    return result;
                }
                // "usercreate" and "UserCreate" both find UserCreateInstruction; an unknown word
                // throws and comes back as the result's Error.
                Type type = InstructionTypes.FirstOrDefault(t => string.Equals(t.Name.TrimSuffix("Instruction"), tokens[0], StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException("E5305-02: command " + tokens[0].Quote() + " was not found.");
                InstructionBase instruction = (InstructionBase)Activator.CreateInstance(type);
                // Set before binding, so anything printed while binding or running is captured.
                _output = parameters.WantOutput ? new StringBuilder() : null;
                _wasTerminated = false;
                ShellCommandBinder.Bind(instruction, tokens.Skip(1), this);
                await instruction.ExecuteAsync(this);
                // Null when output is not wanted; otherwise the printed text followed by the
                // instruction's own dump.
                result.Content = _output?.Append(instruction.ToDebugString()).ToString();
                result.SessionTerminated = _wasTerminated;
                return result;
            }
            catch (Exception x)
            {
                // The exception becomes the result, so the caller never sees it thrown.
                x = x.PruneToSignificant();
                return new ShellCommandResult { Error = x, Content = x.ToSummaryString() };
            }
            finally
            {
                // Cleared even on failure, so later prints from outside a command go to the log.
                _output = null;
                _commandLock.Release();
            }
        }

        /// <summary>
        /// Each flag is the name of a trace flag type, its namespace optional.
        /// </summary>
        private void SetTraceFlags(bool enable, params string[] flags)
        {
            foreach (string flag in flags)
            {
                // An unknown flag name makes Resolve fail, and no flag after it is set.
                ClassTrace.SetTraceEnabled(flag.Resolve(null), enable);
            }
        }

        ICertificateManager IInstructionContext.Certificates => Workspace.Certificates;

        ICollectionManager IInstructionContext.Collections => Workspace;

        /// <summary>
        /// Every member that needs the workspace throws this error until ContainerLocation has been
        /// given.
        /// </summary>
        private DORLERIAWorkspace Workspace => _workspace ?? throw new InvalidOperationException("E5305-25: the shell has no workspace: start it with ContainerLocation=<folder>.");

        bool IInstructionContext.IsInteractiveShell => true;

        bool IInstructionContext.IsSilent => false;

        bool IInstructionContext.IsWorkspaceCreated => _workspace != null;

        bool IInstructionContext.WasTerminated
        {
            get => _wasTerminated;
            set => _wasTerminated = value;
        }

        DORLERIAShellProgram IInstructionContext.Parent => this;

        IAONProtectionService IInstructionContext.Protection => Workspace.Protection;

        /// <summary>
        /// The current folder when local, else the workspace; a collection URI or mount path is
        /// not supported.
        /// </summary>
        IFileSystemProjector IInstructionContext.GetProjector(bool local, bool nothrow, string colluri, string mountpath)
        {
            if (colluri != null || mountpath != null)
            {
                throw new NotSupportedException("E5305-26: the shell projects no collection URI or mount path.");
            }
            // A local projector is rooted at the current folder as it stands at the time of the
            // call.
            return local ? new LocalFileSystemProjector(Directory.GetCurrentDirectory()) : new DORLERIAWorkspaceProjector(Workspace);
        }

        IFileSystemReplication IInstructionContext.GetReplication()
        {
            throw new NotSupportedException("E5305-27: the shell has no replication of its own.");
        }

        IRepositoryLocator IInstructionContext.GetRepository(string uri, bool required)
        {
            IRepositoryLocator result = uri != null ? RepositoryManager.Instance.GetRepositoryLocator(uri) : Workspace.DefaultRepository;
            // A missing repository is null unless required; when required it throws.
            return result ?? (required ? throw new ArgumentException("E5305-28: a repository is required.") : (IRepositoryLocator)null);
        }

        void IInstructionContext.SetSecurity(ShellSecurityParameters sp)
        {
            throw new NotSupportedException("E5305-29: security parameters are not supported.");
        }

        void IInstructionContext.SetSecurity(ISecurityContext security)
        {
            Workspace.DefaultSecurity = security;
        }

        void IInstructionContext.SetTraceFlags(bool enable, params string[] flags)
        {
            SetTraceFlags(enable, flags);
        }

        ISecurityContext IInstructionContext.GetSecurity(string username, bool required)
        {
            // A null name means the workspace's default context; any other name is looked up among
            // the workspace's certificates.
            ISecurityContext result = username == null ? Workspace.DefaultSecurity : Workspace.Certificates.LookupContext(username);
            return result ?? (required ? throw new ArgumentException("E5305-30: a security context is required.") : (ISecurityContext)null);
        }

        /// <summary>
        /// Into the command's output when it is wanted, else onto the log.
        /// </summary>
        void IInstructionContext.Print(string text, LogSeverity severity)
        {
            // While a command wants output, every text is captured, blank lines included;
            // otherwise blank texts are dropped.
            if (_output != null)
            {
                _output.AppendLine(text);
            }
            else if (!string.IsNullOrWhiteSpace(text))
            {
                // An unspecified severity is logged as information.
                Log.Create(severity == LogSeverity.unspecified ? LogSeverity.information : severity).WithHeader(text).Submit();
            }
        }

        string IInstructionContext.GetURI(PathSpecModel pathspec)
        {
            throw new NotSupportedException("E5305-31: the shell gives no URI of a path.");
        }

        IRepositoryAccessContext IInstructionContext.GetRAC(ISecurityContext security)
        {
            // Only the workspace's default repository is used; without one it throws.
            return new RepositoryAccessContext(Workspace.DefaultRepository ?? throw new ArgumentException("E5305-28: a repository is required."), security);
        }

        string IInstructionContext.ReadPasswordFromConsole(string prompt)
        {
            Console.Out.Write(prompt);
            return Console.In.ReadLine();
        }

        void IInstructionContext.SetRepository(IRepositoryLocator repository)
        {
            Workspace.DefaultRepository = repository;
        }

        public void Dispose()
        {
            _remoteShell?.Dispose();
            _server?.Dispose();
            // Servers are disposed before the workspace they serve.
            _workspace?.Dispose();
        }
    }
}
