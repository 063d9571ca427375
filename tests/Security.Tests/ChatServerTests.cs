using System.IO.Pipes;
using System.Net.Http;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Applications.Chat;
using Applications.Chat.Data;
using Applications.Chat.Serialization;
using Applications.Chat.Settings;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Configuration;
using DORLERIA.Notifications;
using DORLERIA.Shell;
using Xunit;

namespace Security.Tests
{
    public class ChatServerTests
    {
        /// <summary>
        /// Builds a temporary workspace with a mount at /shared/w holding body.html, and closes it
        /// so the program can open the directory.
        /// </summary>
        private static string NewWorkspace()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            using (DORLERIAWorkspace ws = new DORLERIAWorkspace(dir))
            {
                ws.Mount("cfs:collection:W", "/shared/w", true, true, null);
                Write(ws, new[] { "shared", "w" }, "body.html", "<p>hi</p>");
            }
            return dir;
        }

        private static void Write(DORLERIAWorkspace ws, string[] folder, string name, string text)
        {
            // PrependPath puts the file under the given folders, for example shared/w/body.html.
            ws.Write(ChangeSetFactory.CreateChangeSet().WithElement(WorkspaceTests.TextFile(name, text)).PrependPath(folder));
        }

        /// <summary>
        /// Starts the program with the settings, runs the check while it serves, then ends it.
        /// </summary>
        internal static async Task RunProgram(Func<Task> check, params string[] args)
        {
            using AnonymousPipeServerStream pipe = new AnonymousPipeServerStream(PipeDirection.Out);
            using AnonymousPipeClientStream console = new AnonymousPipeClientStream(PipeDirection.In, pipe.ClientSafePipeHandle);
            // The program reads commands from the console, so its input is switched to a pipe the
            // test writes to; the old reader is put back at the end.
            TextReader oldIn = Console.In;
            Console.SetIn(new StreamReader(console));
            // As the program's Main does before it builds the shell.
            Common.ObjectFactorySetup.LoadAssemblies(null);
            Common.ObjectFactorySetup.Install();
            using DORLERIAShellProgram shell = new DORLERIAShellProgram();
            // shell.Run blocks until it reads "exit", so it runs on its own task while the check
            // goes on.
            Task<int> run = Task.Run(() => shell.Run(args));
            try
            {
                await check();
            }
            finally
            {
                // "exit" ends the shell whether the check passed or not; the program must then
                // return 0.
                pipe.Write(Encoding.UTF8.GetBytes("exit\n"));
                pipe.Flush();
                Assert.Equal(0, await run);
                Console.SetIn(oldIn);
            }
        }

        /// <summary>
        /// Retries up to 100 times, 100 ms apart (about 10 seconds), while the server is not yet
        /// listening; the 101st failure is thrown.
        /// </summary>
        internal static async Task<HttpResponseMessage> Get(HttpClient client, string uri)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    return await client.GetAsync(uri);
                }
                catch (HttpRequestException) when (i < 100)
                {
                    await Task.Delay(100);
                }
            }
        }

        [Fact]
        public async Task ProgramServesWorkspaceFilesOverHttpAndHttps()
        {
            string dir = NewWorkspace();
            int port = ShellTests.FreePort();
            using HttpClient client = new HttpClient();
            await RunProgram(async () =>
            {
                HttpResponseMessage file = await Get(client, "http://127.0.0.1:" + port + "/shared/w/body.html");
                Assert.Equal(200, (int)file.StatusCode);
                Assert.Equal("text/html", file.Content.Headers.ContentType.MediaType);
                Assert.Equal("<p>hi</p>", await file.Content.ReadAsStringAsync());
                Assert.Equal(404, (int)(await client.GetAsync("http://127.0.0.1:" + port + "/shared/w/none.html")).StatusCode);
                // A folder path without a file gives 404 like a missing file.
                Assert.Equal(404, (int)(await client.GetAsync("http://127.0.0.1:" + port + "/shared/w")).StatusCode);
                // PUT is not served: 405.
                Assert.Equal(405, (int)(await client.PutAsync("http://127.0.0.1:" + port + "/", new StringContent("x"))).StatusCode);
            }, "ServerClass=ChatServer", "ServerAddress=127.0.0.1", "ServerPort=" + port, "ContainerLocation=" + dir);

            string pfx = Path.Combine(dir, "server.pfx");
            // The PFX password must match ServerCertificatePassword below.
            File.WriteAllBytes(pfx, TestCertificates.Create("CN=localhost").Export(X509ContentType.Pkcs12, "pw"));
            port = ShellTests.FreePort();
            using HttpClient secure = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => c.Subject == "CN=localhost" });
            await RunProgram(async () =>
            {
                HttpResponseMessage file = await Get(secure, "https://127.0.0.1:" + port + "/shared/w/body.html");
                Assert.Equal("<p>hi</p>", await file.Content.ReadAsStringAsync());
            }, "ServerClass=ChatServer", "ServerPort=" + port, "ContainerLocation=" + dir, "ServerCertificate=" + pfx, "ServerCertificatePassword=pw");
        }

        [Fact]
        public void ServerClassMustBeAnHttpServer()
        {
            // 7 is the exit code when ServerClass names a type that is not an HTTP server.
            Assert.Equal(7, ShellTests.RunMain("exit\n", "ServerClass=DORLERIAShellProgram", "ServerPort=1").rc);
        }

        internal static async Task<object> Receive(ClientWebSocket socket)
        {
            // Gathers frames until EndOfMessage; the 10-second timeout makes a missing push fail
            // the test instead of blocking it.
            MemoryStream message = new MemoryStream();
            byte[] buffer = new byte[4096];
            using CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, timeout.Token);
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            message.Position = 0;
            return new ChatApiSerializer().Deserialize(message);
        }

        [Fact]
        public async Task NotificationSocketAnswersLogsAndPushesChangesAndNotifications()
        {
            string dir = NewWorkspace();
            using DORLERIAWorkspace ws = new DORLERIAWorkspace(dir);
            using ChatServer server = new ChatServer(ws);
            // Port 0 lets the server take any free port; Location gives the address actually used.
            server.Start("127.0.0.1", 0, null, null);
            using ClientWebSocket socket = new ClientWebSocket();
            // The notification socket is at the server's own address with the ws: scheme.
            await socket.ConnectAsync(new Uri(server.Location.Replace("http:", "ws:")), CancellationToken.None);
            Assert.Equal(WebSocketState.Open, socket.State);

            string logs = new ChatApiSerializer().Serialize(new UILogMessageCollection { Messages = new List<UILogMessage> { new UILogMessage { Message = "ui" } } });
            await socket.SendAsync(Encoding.UTF8.GetBytes(logs), WebSocketMessageType.Text, true, CancellationToken.None);
            Assert.IsType<UILogResult>(await Receive(socket));

            Write(ws, new[] { "shared", "w", "notes" }, "a.txt", "a");
            // The change is reported for the folder written to, /shared/w/notes.
            ChangeNotificationCollection changes = Assert.IsType<ChangeNotificationCollection>(await Receive(socket));
            Assert.Contains(changes.Records, r => r.URI == "/shared/w/notes");

            await NotificationDispatcher.Raise("cfs:c5117-03?u=bob", "i7");
            NotificationIndication indication = Assert.IsType<NotificationIndication>(await Receive(socket));
            Assert.Equal(("cfs:c5117-03?u=bob", "i7"), (indication.Kind, indication.Instance));

            // A second write after the pushes still arrives: the socket keeps one read at a time.
            Write(ws, new[] { "shared", "w", "more" }, "b.txt", "b");
            Assert.IsType<ChangeNotificationCollection>(await Receive(socket));
        }

        [Fact]
        public async Task ImageCacheRelaysOnlyImagesAndLookupsRetryAfterAFailure()
        {
            string dir = NewWorkspace();
            using DORLERIAWorkspace ws = new DORLERIAWorkspace(dir);
            using ChatServer server = new ChatServer(ws);
            server.Start("127.0.0.1", 0, null, null);
            using HttpClient client = new HttpClient();
            // The uri parameter is escaped because it is itself a URL with its own scheme and
            // slashes.
            string cache = server.Location + "__imagecache?uri=" + Uri.EscapeDataString(server.Location + "shared/w/");
            HttpResponseMessage page = await client.GetAsync(cache + "body.html");
            // body.html is not an image, so the cache answers 500 with E5307-01.
            Assert.Equal(500, (int)page.StatusCode);
            Assert.Contains("E5307-01", await page.Content.ReadAsStringAsync());

            // A failed fetch or lookup is not kept: once the file is there, it is found.
            string info = "{\"$type\":\"Applications.Chat.Data.ChatStatusCommand\",\"Action\":\"uri-info\",\"URI\":\"" + server.Location + "shared/w/c.html\"}";
            // status posts the uri-info command for c.html, which does not exist yet.
            Func<Task<string>> status = async () => await (await client.PostAsync(server.Location, new StringContent(info))).Content.ReadAsStringAsync();
            // Both lookups fail first, while a.png and c.html are missing.
            Assert.Equal(500, (int)(await client.GetAsync(cache + "a.png")).StatusCode);
            Assert.Contains("\"Status\": 1", await status());
            Write(ws, new[] { "shared", "w" }, "a.png", "png");
            Write(ws, new[] { "shared", "w" }, "c.html", "<title>C</title>");
            Assert.Equal("png", await client.GetStringAsync(cache + "a.png"));
            Assert.Contains("\"Title\": \"C\"", await status());
        }

        [Fact]
        public void SettingsAreSavedLoadedAndCleared()
        {
            // The settings go to a fresh temporary directory, so save, load and clear start from
            // nothing.
            DORLERIAConfiguration.SettingsDirectory = Directory.CreateTempSubdirectory().FullName;
            ChatHostSettingsManager.SaveAuthenticationSettings(new AuthenticationSettings { KeyContainer = "alice", ProtectedPassword = "pw", RepositoryURI = "http://127.0.0.1:8090/" });
            Assert.True(File.Exists(Path.Combine(DORLERIAConfiguration.SettingsDirectory, "settings.json")));
            AuthenticationSettings loaded = ChatHostSettingsManager.LoadAuthenticationSettings();
            Assert.Equal(("alice", "pw", "http://127.0.0.1:8090/"), (loaded.KeyContainer, loaded.ProtectedPassword, loaded.RepositoryURI));
            // Clear returns true when it removed settings and false when there were none; Load
            // then gives null.
            Assert.True(ChatHostSettingsManager.ClearAuthenticationSettings());
            Assert.Null(ChatHostSettingsManager.LoadAuthenticationSettings());
            Assert.False(ChatHostSettingsManager.ClearAuthenticationSettings());
        }
    }
}
