using System.Net.Http;
using System.Text;
using DORLERIA.Notifications;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Chat commands posted to the server that the program starts.
    /// </summary>
    public class ChatCommandTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own program and
        /// directory.
        /// </summary>
        private readonly ChatProgram _program = new ChatProgram();

        private string _dir => _program.Dir;

        private string _port => _program.Port.ToString();

        private readonly HttpClient _client = new HttpClient();

        private Task Run(Func<Task> check)
        {
            return _program.Run(check);
        }

        private Task<JObject> Post(string type, object command, bool failed = false)
        {
            return _program.Post(type, command, failed);
        }

        private static JToken Item(JObject result, string type)
        {
            return ChatProgram.Item(result, type);
        }

        [Fact]
        public async Task StatusActionsAnswerAndFailuresComeBackAsFailedResults()
        {
            // The one-byte file stands for a container; only its name, bob, is asserted on by
            // pfx-listing.
            Directory.CreateDirectory(Path.Combine(_dir, "security", "PFX"));
            File.WriteAllBytes(Path.Combine(_dir, "security", "PFX", "bob.pfx"), new byte[1]);
            await Run(async () =>
            {
                JObject templates = await Post("ChatStatusCommand", new { Action = "collection-templates" });
                Assert.Contains("ChatConversation", Item(templates, "CollectionTemplateCollection")["Templates"].Select(t => (string)t["TemplateKey"]));

                JObject descriptor = await Post("ChatStatusCommand", new { Action = "descriptor", RecordType = "ContactCollection" });
                Assert.Equal("Applications.Chat.Data.ContactRecord", (string)Item(descriptor, "RecordSetDescriptor")["RecordType"]);

                JObject status = await Post("ChatStatusCommand", new { Action = "session-status" });
                Assert.Null(Item(status, "SessionStatusResult")["ActiveUPN"]);
                // session-clear answers with exactly one item.
                Assert.Single((await Post("ChatStatusCommand", new { Action = "session-clear" }))["Items"]);

                // The settings file is written while the program runs, and session-clear-autologin
                // must delete it.
                File.WriteAllText(Path.Combine(_dir, "settings", "settings.json"), "{\"KeyContainer\":\"bob\"}");
                await Post("ChatStatusCommand", new { Action = "session-clear-autologin" });
                Assert.False(File.Exists(Path.Combine(_dir, "settings", "settings.json")));

                JObject pfx = await Post("ChatStatusCommand", new { Action = "pfx-listing" });
                Assert.Equal("bob", (string)Item(pfx, "SecurityContainerCollection")["Containers"].Single()["Name"]);

                // An unknown action comes back as a failed result whose message starts with the
                // E4378-04 code.
                JObject unknown = await Post("ChatStatusCommand", new { Action = "nope" }, failed: true);
                Assert.StartsWith("E4378-04:", (string)Item(unknown, "ChatErrorInfo")["Message"]);
                // A type name that is not a chat command is refused, and the message names the
                // type.
                JObject refused = await Post("System.IO.FileInfo", new { }, failed: true);
                Assert.Contains("System.IO.FileInfo", (string)Item(refused, "ChatErrorInfo")["Message"]);
            });
        }

        private async Task<JObject> Read(string path, string action = null)
        {
            return await Post("ChatReadCommand", new { LogicalPath = path, Action = action });
        }

        [Fact]
        public async Task WritesReadsAndManifestInquiryOnAMountedCollection()
        {
            // The mount is made and the workspace closed before the program starts on the same
            // directory.
            using (DORLERIA.Collections.DORLERIAWorkspace ws = new DORLERIA.Collections.DORLERIAWorkspace(Path.Combine(_dir, "ws")))
            {
                ws.Mount("cfs:collection:T1", "/private/t1", true, true, null);
            }
            await Run(async () =>
            {
                Assert.Equal("/private/t1/notes/a.txt", (string)Item(await Post("ChatWriteCommand", new { LogicalPath = "/private/t1/notes/a.txt", Content = "hello" }), "ChatWriteResult")["Destination"]);
                await Post("ChatWriteCommand", new { Action = "directory-create", LogicalPath = "/private/t1", Argument = "sub" });
                // URIs is set through JObject because "$type" cannot be a member name of an
                // anonymous object.
                JObject paste = JObject.FromObject(new { Action = "paste", LogicalPath = "/private/t1/sub" });
                paste["URIs"] = JObject.Parse("{\"Items\":[{\"$type\":\"Applications.Chat.Data.URIs.WorkspaceUriItem\",\"URI\":\"/private/t1/notes/a.txt\"}]}");
                await Post("ChatWriteCommand", paste);
                // Deleting notes after the paste leaves the pasted copy under sub; the listing and
                // the GET below rely on it.
                await Post("ChatWriteCommand", new { Action = "delete", LogicalPath = "/private/t1/notes" });
                // Creating a directory at the root is refused.
                await Post("ChatWriteCommand", new { Action = "directory-create", LogicalPath = "/", Argument = "x" }, failed: true);
                // The kind and DisplayName written here are read back by the properties and
                // manifest queries below.
                await Post("ChatWriteCommand", new { LogicalPath = "/private/t1/conv/manifest.xml", Content = "<manifest xmlns='urn:dorleria:manifest:1' kind='ChatConversation'><property name='DisplayName'>Team</property></manifest>" });

                JObject listing = Item(await Read("/private/t1"), "ChatReadResult") as JObject;
                Assert.Equal(new[] { "conv", "sub" }, listing["Items"].Select(i => (string)i["Name"]).OrderBy(n => n));
                JObject itemonly = Item(await Read("/private/t1", "item-only"), "ChatReadResult") as JObject;
                Assert.Null(itemonly["Items"]);
                Assert.Equal("/private/t1", (string)itemonly["BaseItem"]["URI"]);
                // The program's HTTP port serves the pasted file directly.
                Assert.Equal(200, (int)(await _client.GetAsync("http://127.0.0.1:" + _port + "/private/t1/sub/a.txt")).StatusCode);

                // 5 is the length of "hello".
                Assert.Equal(5, (long)Item(await Read("/private/t1/sub/a.txt", "file-properties"), "FileProperties")["FileSize"]);
                JToken collection = Item(await Read("/private/t1", "collection-properties"), "CollectionProperties");
                Assert.Equal("/private/t1", (string)collection["FileName"]);
                Assert.True(Directory.Exists((string)collection["ContainerFile"]));
                Assert.Equal("Team", (string)Item(await Read("/private/t1/conv", "properties"), "PublicationProperties")["DisplayName"]);
                JToken mounts = Item(await Read("/", "mount-table-listing"), "MountStatusCollection");
                Assert.Contains(mounts["Records"], r => (string)r["CollectionURI"] == "cfs:collection:T1");
                Assert.NotNull(Item(await Read("/", "dashboard-listing"), "WorkspaceBucketCollection"));

                // The raised notification is listed, and notification-received with the same Kind
                // and Instance removes it.
                await NotificationDispatcher.Raise("cfs:c5117-03?u=bob", "n1");
                JToken notifications = Item(await Read("/", "notification-listing"), "NotificationCollection");
                Assert.Contains(notifications["Indications"], n => (string)n["Instance"] == "n1");
                await Post("ChatStatusCommand", new { Action = "notification-received", Argument = JObject.Parse("{\"$type\":\"Applications.Chat.Data.NotificationIndication\",\"Kind\":\"cfs:c5117-03?u=bob\",\"Instance\":\"n1\"}") });
                // Indications may come back null once nothing is left, hence the empty array.
                Assert.DoesNotContain(Item(await Read("/", "notification-listing"), "NotificationCollection")["Indications"] ?? new JArray(), n => (string)n["Instance"] == "n1");

                JToken manifest = Item(await Post("ChatManifestCommand", new { LogicalPath = "/private/t1/conv" }), "ManifestResult");
                Assert.Equal(("ChatConversation", "Team"), ((string)manifest["Content"]["Kind"], (string)manifest["Content"]["DisplayName"]));
            });
        }

        [Fact]
        public async Task WalletRepositoryAndSecurityActionsAnswer()
        {
            await Run(async () =>
            {
                // The unit kinds are compared in order: CHF, then EUR.
                Assert.Equal(new[] { "CHF", "EUR" }, Item(await Post("ChatWalletCommand", new { Action = "voucher-kind-listing" }), "VoucherUnitCollection")["Kinds"].Select(k => (string)k["Unit"]));
                Assert.NotNull(Item(await Post("ChatWalletCommand", new { Action = "vxuri-analyze" }), "VxUriNotification"));
                Assert.False((bool)Item(await Post("ChatWalletCommand", new { Action = "wallet-status" }), "WalletStatusResult")["IsInstalled"]);
                Assert.False((bool)Item(await Post("RepositoryVoucherCommand", new { Action = "voucher-options" }), "RepositoryVoucherResult")["CanPurchase"]);
                JToken credential = Item(await Post("SecurityCommand", new { LogicalPath = "" }), "CredentialStatus");
                Assert.True((bool)credential["CanImport"]);
                Assert.False((bool)credential["HasPrivateKey"]);
            });
        }
    }
}
