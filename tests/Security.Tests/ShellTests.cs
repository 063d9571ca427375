using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DORLERIA.Shell;
using Xunit;

namespace Security.Tests
{
    public class ShellTests
    {
        internal static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Swaps the console for the call and restores both streams in finally, so later tests keep
        /// the real console even when Main throws.
        /// </summary>
        internal static (int rc, string output) RunMain(string input, params string[] args)
        {
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            try
            {
                Console.SetIn(new StringReader(input));
                Console.SetOut(output);
                return (DORLERIAShellConsoleHost.Main(args), output.ToString());
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
            }
        }

        [Fact]
        public void StartRunsCommandsUntilExitAndGoesOnAfterAnUnknownOne()
        {
            (int rc, string output) = RunMain("nope\n\nexit\nnope2\n");
            Assert.Equal(0, rc);
            Assert.Contains("E5305-02: command 'nope' was not found.", output);
            Assert.DoesNotContain("nope2", output);

            // Input that ends without exit ends the session too.
            Assert.Equal(0, RunMain("").rc);
        }

        [Fact]
        public void BadSettingsEndTheStartWithExitCodeSeven()
        {
            // An unknown setting, a setting with no value and a trace flag value that does not
            // parse each end the start with exit code 7.
            Assert.Equal(7, RunMain("exit\n", "NoSuchSetting=1").rc);
            Assert.Equal(7, RunMain("exit\n", "ServerPort").rc);
            Assert.Equal(7, RunMain("exit\n", "TraceFlags=NoSuchTraceFlagType").rc);
        }

        [Fact]
        public async Task RemoteShellAnswersEachLineAndClosesOnExit()
        {
            int port = FreePort();
            using AnonymousPipeServerStream pipe = new AnonymousPipeServerStream(PipeDirection.Out);
            using AnonymousPipeClientStream console = new AnonymousPipeClientStream(PipeDirection.In, pipe.ClientSafePipeHandle);
            TextReader oldIn = Console.In;
            Console.SetIn(new StreamReader(console));
            using DORLERIAShellProgram shell = new DORLERIAShellProgram();
            // Run blocks until the local console exits, so it runs on its own task.
            Task<int> run = Task.Run(() => shell.Run(new[] { "EnableRemoteShell=true", "ServerAddress=127.0.0.1", "ServerPort=" + port }));
            try
            {
                using TcpClient client = Connect(port);
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                // NewLine is "\n" so each request is exactly one line.
                StreamWriter writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };

                writer.WriteLine("nope");
                // Errors come back wrapped in ANSI red.
                Assert.Equal("\x1b[31mE5305-02: command 'nope' was not found.\x1b[0m", reader.ReadLine());
                writer.WriteLine("");
                // Every line gets one answer line, empty when there is no output. After exit the
                // server closes the connection and ReadLine returns null.
                Assert.Equal("", reader.ReadLine());
                writer.WriteLine("exit");
                Assert.Equal("", reader.ReadLine());
                Assert.Null(reader.ReadLine());
            }
            finally
            {
                pipe.Write(Encoding.UTF8.GetBytes("exit\n"));
                pipe.Flush();
                Assert.Equal(0, await run);
                Console.SetIn(oldIn);
            }
        }

        /// <summary>
        /// Retries every 100 ms while the shell starts listening. From the hundredth retry on, the
        /// filter is false and the SocketException propagates.
        /// </summary>
        internal static TcpClient Connect(int port)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    return new TcpClient("127.0.0.1", port);
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        [Fact]
        public void TokensSplitOnBlanksButNotInsideQuotes()
        {
            Assert.Equal(new[] { "Copy", "Source=a b", "Target=c" }, ShellCommandBinder.Tokenize("  Copy  Source=\"a b\" Target=c "));
            // An empty quoted value keeps its token as "Name=" instead of being dropped.
            Assert.Equal(new[] { "Name=" }, ShellCommandBinder.Tokenize("Name=\"\""));
        }

        [Fact]
        public void BinderSetsMembersInAnyCaseAndRefusesOthers()
        {
            DORLERIAShellParameters parameters = new DORLERIAShellParameters();
            // Only the first '=' splits name from value.
            ShellCommandBinder.Bind(parameters, new[] { "serverport=8080", "HostName=a=b" });
            Assert.Equal("8080", parameters.ServerPort);
            Assert.Equal("a=b", parameters.HostName);
            Assert.StartsWith("E5305-01:", Assert.Throws<ArgumentException>(() => ShellCommandBinder.Bind(parameters, new[] { "Port=1" })).Message);
            // A token with an empty name is refused with its own code.
            Assert.StartsWith("E5305-04:", Assert.Throws<ArgumentException>(() => ShellCommandBinder.Bind(parameters, new[] { "=1" })).Message);
        }
    }
}
