using Common;
using Communication.Server.RSH4581;
using DORLERIA.Shell.Data;

namespace DORLERIA.Shell
{
    /// <summary>
    /// The DORLERIA shell: Run takes the settings as <c>Name=value</c> arguments, starts what they
    /// name, then runs the commands typed on standard input, a line each, until a command ends
    /// the session or the input ends. The remote shell runs its commands through ExecuteAsync as
    /// well, one command at a time.
    /// </summary>
    public class DORLERIAShellProgram : IDisposable
    {
        /// <summary>
        /// Settings whose part of the program is not joined yet: they are reported and skipped.
        /// </summary>
        private static readonly string[] NotJoinedSettings =
        {
            nameof(DORLERIAShellParameters.CollectionURI), nameof(DORLERIAShellParameters.RepositoryURI),
            nameof(DORLERIAShellParameters.SecurityFile), nameof(DORLERIAShellParameters.SecurityPassword),
            nameof(DORLERIAShellParameters.ServerClass), nameof(DORLERIAShellParameters.ServerCertificate),
            nameof(DORLERIAShellParameters.ServerCertificatePassword), nameof(DORLERIAShellParameters.CollectionManagerClass),
            nameof(DORLERIAShellParameters.LogDestination), nameof(DORLERIAShellParameters.ProjectDirectory),
            nameof(DORLERIAShellParameters.EnableLibraryBuild), nameof(DORLERIAShellParameters.LocalCacheDirectory),
            nameof(DORLERIAShellParameters.ContainerLocation), nameof(DORLERIAShellParameters.SecurityDirectory),
            nameof(DORLERIAShellParameters.SettingsDirectory), nameof(DORLERIAShellParameters.Application),
            nameof(DORLERIAShellParameters.HostName), nameof(DORLERIAShellParameters.DebugOption),
            nameof(DORLERIAShellParameters.ProgramName)
        };

        private readonly SemaphoreSlim _commandLock = new SemaphoreSlim(1, 1);

        private RemoteShellServer _remoteShell;

        public DORLERIAShellParameters Parameters { get; } = new DORLERIAShellParameters();

        public override string ToString()
        {
            return GetType().Name;
        }

        public int Run(string[] args)
        {
            ShellCommandBinder.Bind(Parameters, args);
            SetTraceFlags(true, (Parameters.TraceFlags ?? string.Empty).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
            foreach (string name in NotJoinedSettings)
            {
                if (typeof(DORLERIAShellParameters).GetField(name).GetValue(Parameters) != null)
                {
                    Log.CreateWarning().WithHeader("W5305-07: setting " + name + " is not joined yet, ignored.").Submit();
                }
            }
            if (string.Equals(Parameters.EnableRemoteShell, "true", StringComparison.OrdinalIgnoreCase))
            {
                string address = Parameters.ServerAddress ?? "127.0.0.1";
                _remoteShell = new RemoteShellServer(new DORLERIARemoteShellService(this));
                _remoteShell.Start(address, int.Parse(Parameters.ServerPort));
                Log.Create(LogSeverity.information).WithHeader("M5305-08: remote shell listening on {0}:{1}.", address, Parameters.ServerPort).Submit();
            }
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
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
            return 0;
        }

        /// <summary>
        /// Runs one command line. An error does not escape: it is the result's Error, and its
        /// summary the result's Content.
        /// </summary>
        public async Task<ShellCommandResult> ExecuteAsync(ShellCommandParameters parameters)
        {
            await _commandLock.WaitAsync();
            try
            {
                ShellCommandResult result = new ShellCommandResult();
                List<string> tokens = ShellCommandBinder.Tokenize(parameters.CommandText);
                if (tokens.Count == 0)
                {
                    return result;
                }
                if (string.Equals(tokens[0], "exit", StringComparison.OrdinalIgnoreCase))
                {
                    result.SessionTerminated = true;
                    return result;
                }
                throw new ArgumentException("E5305-02: command " + tokens[0].Quote() + " was not found.");
            }
            catch (Exception x)
            {
                x = x.PruneToSignificant();
                return new ShellCommandResult { Error = x, Content = x.ToSummaryString() };
            }
            finally
            {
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
                ClassTrace.SetTraceEnabled(flag.Resolve(null), enable);
            }
        }

        public void Dispose()
        {
            _remoteShell?.Dispose();
        }
    }
}
