/*
 * Runs a shell program as a console executable and lets remote callers send it commands. Main sets
 * up the object factory, sends default log output to the console, runs the shell with the
 * command-line arguments and disposes it in a finally block. An uncaught exception is logged and
 * becomes exit code 7. The remote service passes each command to its shell with output capture on,
 * and colours the returned text red when the shell reports an error.
 */
using System;
using System.Threading.Tasks;
using Common;
using Common.Logging;
using DORLERIA.Shell.Data;
using Communication.Server.RSH4581;

namespace DORLERIA.Shell
{
    public class DORLERIARemoteShellService : IShellService
    {
        /// <summary>
        /// These are ANSI escape codes. The content is wrapped in them only when result.Error is
        /// non-null, so the terminal shows the failure in red and then resets its colour.
        /// </summary>
        private const string ColorRed = "\x1b[31m";
        private const string ResetColor = "\x1b[0m";

        protected DORLERIAShellProgram Shell
        {
            get;
        }

        public DORLERIARemoteShellService(DORLERIAShellProgram shell)
        {
            Shell = shell;
        }

        /// <summary>
        /// The service awaits the shell's asynchronous run and passes SessionTerminated through
        /// unchanged, so the remote side can end the session.
        /// </summary>
        public async Task<RemoteShellResult> ExecuteCommand(string command)
        {
            var parameters = new ShellCommandParameters
            {
                CommandText = command,
                WantOutput = true // We want to capture the output
            };

            var result = await Shell.ExecuteAsync(parameters);

            // Decorate error messages with red color
            return new RemoteShellResult
            {
                SessionTerminated = result.SessionTerminated,
                Content = result.Error != null ? ColorRed + result.Content + ResetColor : result.Content
            };
        }
    }

    public static class DORLERIAShellConsoleHost
    {
        public static int Main(string[] args)
        {
            ObjectFactorySetup.LoadAssemblies(null);
            ObjectFactorySetup.Install();

            LogContext.Default.AddFollower(new ConsoleLogFollower());

            // The exit code stays 0 unless Run returns another value or an exception sets it to 7.
            Int32 rc = 0;

            DORLERIAShellProgram shellProgram = new DORLERIAShellProgram();
            try
            {
                rc = shellProgram.Run(args);
            }
            catch (Exception x)
            {
                Log.CreateError()
                    .WithHeader("E4273-07: DORLERIA shell program error:\n" + x.PruneToSignificant().ToSummaryString())
                    .WithExceptionData(x)
                    .Submit();
                rc = 7;
            }
            finally
            {
                // Dispose runs whether Run returned or threw, and in the error case it runs after
                // the error has been logged.
                shellProgram.Dispose();
            }

            return rc;
        }
    }
    
    /// <summary>
    /// Every setting is stored as raw text, and this class converts none of them, so values such as
    /// ServerPort and EnableRemoteShell stay strings.
    /// </summary>
    public class DORLERIAShellParameters
    {
        public String CollectionURI;
        public String RepositoryURI;
        public String SecurityFile;
        public String SecurityPassword;
        public String ServerClass;
        public String ServerAddress;
        public String ServerPort;
        public String ServerCertificate;
        public String ServerCertificatePassword;
        public String CollectionManagerClass;
        public String LogDestination;
        public String ProjectDirectory;
        public String EnableRemoteShell;
        public String EnableLibraryBuild;
        public String LocalCacheDirectory;
        public String ContainerLocation;
        public String SecurityDirectory;
        public String SettingsDirectory;
        public String Application;
        public String HostName;
        public String DebugOption;
        public String ProgramName;
        public String TraceFlags;
    }
}
