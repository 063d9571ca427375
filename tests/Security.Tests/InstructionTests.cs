using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;
using Common;
using DORLERIA.Configuration;
using DORLERIA.Shell;
using DORLERIA.Shell.Model;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    public class InstructionTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own workspace under the temp directory, so mounts.json and the
        /// collection containers never carry over between tests.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "shell-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// RunMain changes these static directories for the whole process; the pair is kept here so
        /// Dispose can put it back before the next test reads them.
        /// </summary>
        private readonly (string, string) _configuration = (DORLERIAConfiguration.SettingsDirectory, DORLERIAConfiguration.SecurityDirectory);

        public void Dispose()
        {
            (DORLERIAConfiguration.SettingsDirectory, DORLERIAConfiguration.SecurityDirectory) = _configuration;
            if (Directory.Exists(_dir))
            {
                Directory.Delete(_dir, true);
            }
        }

        private JArray Mounts => JArray.Parse(File.ReadAllText(Path.Combine(_dir, "mounts.json")));

        /// <summary>
        /// A collection's container sits under "collections", named by the SHA-256 digest of its
        /// URI passed through To20String; tests reach into it directly to plant and check files.
        /// </summary>
        private string Container(string uri) => Path.Combine(_dir, "collections", uri.ToSHA256().To20String());

        [Fact]
        public void CollectionMountTypedAtTheShellMountsAndARestartKeepsIt()
        {
            (int rc, string output) = ShellTests.RunMain("CollectionMount CollectionURI=cfs:collection:T1 MountPath=/private/t1 CreateIf=true\nexit\n",
                "ContainerLocation=" + _dir, "SettingsDirectory=" + _dir + "/set", "SecurityDirectory=" + _dir + "/sec");
            Assert.Equal(0, rc);
            // CredentialDirectory is derived from SecurityDirectory with "PFX" appended.
            Assert.Equal((_dir + "/set", _dir + "/sec/PFX"), (DORLERIAConfiguration.SettingsDirectory, DORLERIAConfiguration.CredentialDirectory));
            Assert.True(Directory.Exists(_dir + "/set") && Directory.Exists(_dir + "/sec"));
            Assert.Contains("\"MountPath\": \"/private/t1\"", output);
            JToken record = Assert.Single(Mounts);
            Assert.Equal(("cfs:collection:T1", "/private/t1", "Mounted", "Persistent"), ((string)record["CollectionURI"], (string)record["MountPath"], (string)record["MountState"], (string)record["MountMode"]));
            Assert.True(Directory.Exists(Container("cfs:collection:T1")));

            // Without CreateIf only a collection the workspace holds is mounted.
            output = ShellTests.RunMain("collectionmount collectionuri=cfs:collection:T2 mountpath=/private/t2\nCollectionUnMount FileNames=/private/t1\nexit\n", "ContainerLocation=" + _dir).output;
            // T2 was never created and CreateIf is absent, so this mount fails; the unmount on the
            // next line still runs in the same session.
            Assert.Contains("E5323-12:", output);
            // Unmounting keeps the record in mounts.json and only sets its state to NotMounted.
            Assert.Equal("NotMounted", (string)Assert.Single(Mounts)["MountState"]);
            Assert.Contains("E5305-25:", ShellTests.RunMain("Copy Sources=/a Destination=/b\nexit\n").output);
        }

        [Fact]
        public void CopyDeleteAndUnmountWorkAtTheShellAndAnErrorLetsItGoOn()
        {
            string mounts = "CollectionMount CollectionURI=cfs:collection:A MountPath=/private/a CreateIf=true\nCollectionMount CollectionURI=cfs:collection:B MountPath=/shared/b CreateIf=true\n";
            // The mounts are made in one run and used in the next; the second run relies on them
            // being read back from mounts.json.
            ShellTests.RunMain(mounts + "exit\n", "ContainerLocation=" + _dir);
            Directory.CreateDirectory(Path.Combine(Container("cfs:collection:A"), "d"));
            File.WriteAllText(Path.Combine(Container("cfs:collection:A"), "d", "x.txt"), "x");
            File.WriteAllText(Path.Combine(Container("cfs:collection:A"), "y.txt"), "y");

            (int rc, string output) = ShellTests.RunMain(
                "Copy Sources=/private/a/d Sources=\"/private/a/y.txt\" Destination=/shared/b/in\n" +
                "Copy Source=/private/a/y.txt\n" +
                "Paste Sources=/private/a/y.txt\n" +
                "CollectionMount CollectionURI=cfs:collection:C MountPath=/c CreateIf=maybe\n" +
                "Delete Path=/private/a/d\n" +
                "CollectionUnMount FileNames=/shared/b\n" +
                "exit\n", "ContainerLocation=" + _dir);

            // The three bad lines each report an error, yet the shell reaches exit and returns 0.
            Assert.Equal(0, rc);
            // A directory source is copied under the destination with its own name, giving
            // in/d/x.txt.
            Assert.Equal("x", File.ReadAllText(Path.Combine(Container("cfs:collection:B"), "in", "d", "x.txt")));
            Assert.Equal("y", File.ReadAllText(Path.Combine(Container("cfs:collection:B"), "in", "y.txt")));
            Assert.Contains("E5305-01: CopyInstruction has no member 'Source'.", output);
            Assert.Contains("E5305-02: command 'Paste' was not found.", output);
            Assert.Contains("E5305-24: 'maybe' is no value for member 'CreateIf' of type Boolean.", output);
            Assert.False(Directory.Exists(Path.Combine(Container("cfs:collection:A"), "d")));
            // Records keep mount order, so index 1 is collection B.
            Assert.Equal("NotMounted", (string)Mounts[1]["MountState"]);
            // Unmounting leaves the container's files in place.
            Assert.True(File.Exists(Path.Combine(Container("cfs:collection:B"), "in", "y.txt")));
        }

        [Fact]
        public async Task InstructionsWorkOverTheRemoteShell()
        {
            int port = ShellTests.FreePort();
            using AnonymousPipeServerStream pipe = new AnonymousPipeServerStream(PipeDirection.Out);
            using AnonymousPipeClientStream console = new AnonymousPipeClientStream(PipeDirection.In, pipe.ClientSafePipeHandle);
            // Console input is replaced by a pipe so the finally block can type exit into the
            // local console; otherwise the Run task would wait on the real console and never
            // finish.
            TextReader oldIn = Console.In;
            Console.SetIn(new StreamReader(console));
            using DORLERIAShellProgram shell = new DORLERIAShellProgram();
            Task<int> run = Task.Run(() => shell.Run(new[] { "EnableRemoteShell=true", "ServerPort=" + port, "ContainerLocation=" + _dir }));
            try
            {
                using TcpClient client = ShellTests.Connect(port);
                StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
                // Reads answer lines until a lone "}" closes a JSON answer or a line starts with
                // the red escape used for errors; an answer with neither would block this read
                // forever.
                string Send(string command)
                {
                    writer.WriteLine(command);
                    StringBuilder answer = new StringBuilder();
                    string line;
                    do
                    {
                        answer.AppendLine(line = reader.ReadLine());
                    }
                    while (line != "}" && !line.StartsWith("\x1b[31m"));
                    return answer.ToString();
                }

                Send("CollectionMount CollectionURI=cfs:collection:A MountPath=/private/a CreateIf=true");
                File.WriteAllText(Path.Combine(Container("cfs:collection:A"), "y.txt"), "y");
                Send("Copy Sources=/private/a/y.txt Destination=/private/a/copy");
                Assert.Equal("y", File.ReadAllText(Path.Combine(Container("cfs:collection:A"), "copy", "y.txt")));
                // An unknown member name (Paths) is reported as E5305-01 on the remote error line.
                Assert.StartsWith("\x1b[31mE5305-01:", Send("Delete Paths=/private/a/y.txt"));
                Send("Delete Path=/private/a/y.txt");
                Assert.False(File.Exists(Path.Combine(Container("cfs:collection:A"), "y.txt")));
                Send("CollectionUnMount FileNames=/private/a");
                Assert.Equal("NotMounted", (string)Mounts[0]["MountState"]);
                writer.WriteLine("exit");
                // Exit over the remote connection is answered with an empty line.
                Assert.Equal("", reader.ReadLine());
            }
            finally
            {
                // Sent in finally so the local loop ends even after a failed assertion; without
                // it, await run would never return.
                pipe.Write(Encoding.UTF8.GetBytes("exit\n"));
                pipe.Flush();
                Assert.Equal(0, await run);
                // Console.In is restored only after the run has ended, because the shell reads
                // from it until then.
                Console.SetIn(oldIn);
            }
        }

        [Fact]
        public void BinderFillsListsAndTypedMembers()
        {
            CopyInstruction copy = new CopyInstruction();
            // Member names match regardless of case, repeated Sources accumulate in order, and the
            // relative "b/c" becomes "/b/c".
            ShellCommandBinder.Bind(copy, new[] { "Sources=/a", "sources=b/c", "Destination=/d" });
            Assert.Equal(new[] { "/a", "/b/c" }, copy.Sources.Select(s => s.ToString()));
            // Path holds the segments without the leading slash.
            Assert.Equal(new[] { "d" }, copy.Destination.Path);
            CollectionMountInstruction mount = new CollectionMountInstruction();
            ShellCommandBinder.Bind(mount, new[] { "IsPersistent=False" });
            Assert.False(mount.IsPersistent);
            // Binding errors are thrown as ArgumentException with the code at the start of the
            // message.
            Assert.StartsWith("E5305-06:", Assert.Throws<ArgumentException>(() => ShellCommandBinder.Bind(mount, new[] { "Repositories=http://127.0.0.1:1/" })).Message);
        }
    }
}
