using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Common;
using CubeRepository;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Configuration;
using DORLERIA.Manifest;
using DORLERIA.Repositories;
using DORLERIA.Security;
using Newtonsoft.Json.Linq;
using Security.Context;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Collections shared through a repository, credentials moved from one program to another,
    /// collection security; the repository is the stand-in, in this process.
    /// </summary>
    public class ReplicationTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own temporary directory, which Dispose deletes with
        /// everything under it.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// The static settings and security directories are captured here so Dispose can restore
        /// them. Later tests in the same process then start from the same values.
        /// </summary>
        private readonly (string, string) _configuration = (DORLERIAConfiguration.SettingsDirectory, DORLERIAConfiguration.SecurityDirectory);

        /// <summary>
        /// The repository listens on a free loopback port under the name "Local". xUnit builds a
        /// new instance per test, so each test gets its own server.
        /// </summary>
        private readonly CubeRepositoryServer _repository = new CubeRepositoryServer("http://127.0.0.1:" + ShellTests.FreePort() + "/", "Local", null).Start();

        public ReplicationTests()
        {
            // Assemblies are loaded before Install, in this order, in both test classes.
            ObjectFactorySetup.LoadAssemblies(null);
            ObjectFactorySetup.Install();
        }

        public void Dispose()
        {
            // The server stops first and the static configuration is restored second. The
            // directory is deleted last.
            _repository.Dispose();
            (DORLERIAConfiguration.SettingsDirectory, DORLERIAConfiguration.SecurityDirectory) = _configuration;
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Both programs and every shell run get this setting, so they all share the one in-process
        /// repository.
        /// </summary>
        private string RepositorySetting => "RepositoryURI=" + _repository.Url;

        private static async Task<long> FileSize(ChatProgram program, string path)
        {
            return (long)ChatProgram.Item(await program.Post("ChatReadCommand", new { Action = "file-properties", LogicalPath = path }), "FileProperties")["FileSize"];
        }

        [Fact]
        public async Task SharedCollectionLaterChangesAndThePublishedUserReachTheSecondProgram()
        {
            // Alice runs inside Run with the repository setting. Bob is a separate process that
            // the await using block shuts down at its end.
            ChatProgram alice = new ChatProgram(), bob = new ChatProgram();
            await alice.Run(async () =>
            {
                await using (await bob.StartProcess(RepositorySetting))
                {
                    await alice.Post("ChatStatusCommand", new { Action = "pfx-create", UserName = "alice", Password = "pw" });
                    // Bob needs a credential named "bob", because the access control entry below
                    // grants write by that user name.
                    await bob.Post("ChatStatusCommand", new { Action = "pfx-create", UserName = "bob", Password = "pw" });
                    // The "$type" key picks the properties class when the JSON is read. The
                    // AccessControl entry is what lets bob mount the collection.
                    JObject created = await alice.Post("ChatCreateCommand", new
                    {
                        Action = "mount", CollectionTemplate = "SharedFolder", LogicalName = "team", CreateIf = true,
                        Properties = JObject.Parse("{'$type':'Applications.Chat.Data.PublicationProperties','DisplayName':'Team','Keywords':'team','AccessControl':{'Entries':[{'UserName':'bob','Permission':'write'}]}}")
                    });
                    string uri = (string)ChatProgram.Item(created, "ChatCreateResult")["CollectionURI"];
                    Assert.Equal(1, (int)ChatProgram.Item(created, "ChatCreateResult")["Disposition"]);
                    // Mounted and published: bob's SEARCH for its keyword finds it.
                    Assert.Equal("Team", (string)ChatProgram.Item(await bob.Post("SearchCommand", new { SearchText = "team" }), "SearchResultCollection")["Results"].Single()["Title"]);
                    await alice.Post("ChatWriteCommand", new { LogicalPath = "/shared/team/a.txt", Content = "hello" });

                    // An unknown collection URI is reported as unavailable by both status and
                    // validate; neither call throws.
                    foreach (string action in new[] { "mount-status", "mount-validate" })
                    {
                        Assert.False((bool)ChatProgram.Item(await bob.Post("MountCommand", new { Action = action, CollectionURI = "cfs:collection:NOBODY" }), "MountResult")["IsAvailable"]);
                    }
                    Assert.Equal(1, (int)ChatProgram.Item(await bob.Post("ChatManifestCommand", new { Action = "collection-status", CollectionURI = uri }), "CollectionStatus")["State"]);
                    Assert.True((bool)ChatProgram.Item(await bob.Post("MountCommand", new { Action = "mount", CollectionURI = uri, MountPath = "/shared/team" }), "MountResult")["IsMounted"]);
                    // "hello" is 5 bytes, and later "changed" is 7. The new size on bob's side
                    // shows that alice's second write reached bob's mount.
                    Assert.Equal(5, await FileSize(bob, "/shared/team/a.txt"));
                    // Location is joined directly to the path, so the path here has no leading
                    // slash.
                    Assert.Equal("hello", await new HttpClient().GetStringAsync(bob.Location + "shared/team/a.txt"));

                    await alice.Post("ChatWriteCommand", new { LogicalPath = "/shared/team/a.txt", Content = "changed" });
                    Assert.Equal(7, await FileSize(bob, "/shared/team/a.txt"));

                    // The user alice published is what bob's lookups of her name find.
                    Assert.True((bool)ChatProgram.Item(await alice.Post("ChatStatusCommand", new { Action = "inventory-validate" }), "SessionStatusResult")["CanInventoryBeMounted"]);
                    await alice.Post("ChatStatusCommand", new { Action = "inventory-mount" });
                    await alice.Post("ChatStatusCommand", new { Action = "profile-publish", Properties = JObject.Parse("{'$type':'Applications.Chat.Data.PublicationProperties','DisplayName':'Alice A.'}") });
                    // Both lookup actions must return the same record for alice's bare name.
                    foreach (string action in new[] { "contact-lookup", "contact-record" })
                    {
                        JToken contact = ChatProgram.Item(await bob.Post("ChatManifestCommand", new { Action = action, LogicalPath = "alice" }), "ContactRecord");
                        Assert.Equal(("Alice A.", "UserManifest", true), ((string)contact["DisplayName"], (string)contact["Kind"], (bool)contact["IsManifestAvailable"]));
                    }
                    Assert.Equal("Alice A.", (string)ChatProgram.Item(await bob.Post("ChatStatusCommand", new { Action = "uri-info", URI = "alice" }), "UriInfoResult")["Title"]);
                }
            }, RepositorySetting);
        }

        [Fact]
        public async Task CredentialExportedWithAPasswordIsImportedOnTheSecondProgram()
        {
            ChatProgram alice = new ChatProgram(), other = new ChatProgram();
            await alice.Run(async () =>
            {
                await using (await other.StartProcess(RepositorySetting))
                {
                    await alice.Post("ChatStatusCommand", new { Action = "pfx-create", UserName = "alice", Password = "pw" });
                    // The UPN that the inventory mount reports is the name under "@/contacts/" for
                    // the security queries.
                    string upn = (string)ChatProgram.Item(await alice.Post("ChatStatusCommand", new { Action = "inventory-mount" }), "SessionStatusResult")["ActiveUPN"];
                    JToken status = ChatProgram.Item(await alice.Post("SecurityCommand", new { LogicalPath = "@/contacts/" + upn }), "CredentialStatus");
                    Assert.Equal((upn, true, true), ((string)status["UPN"], (bool)status["HasPrivateKey"], (bool)status["CanExport"]));
                    // The transfer password "tpw" differs from the PFX password "pw". The import
                    // on the other program then opens with "tpw".
                    string code = (string)ChatProgram.Item(await alice.Post("SecurityCommand", new { Action = "user-export", LogicalPath = "@/contacts/" + upn, Password = "tpw" }), "CredentialExportResult")["TransferCode"];

                    // Failed imports come back as an error object. A wrong password gives a
                    // message mentioning the password, and an unknown code gives E5318-01.
                    Assert.Contains("password", (string)(await other.Post("SecurityCommand", new { Action = "user-import", TransferCode = code, Password = "bad" }, true))["Items"][0]["Message"]);
                    Assert.StartsWith("E5318-01:", (string)(await other.Post("SecurityCommand", new { Action = "user-import", TransferCode = "UNKNOWN", Password = "tpw" }, true))["Items"][0]["Message"]);
                    Assert.Equal(upn, (string)ChatProgram.Item(await other.Post("SecurityCommand", new { Action = "user-import", TransferCode = code, Password = "tpw" }), "CredentialStatus")["UPN"]);
                    Assert.Equal(upn, (string)ChatProgram.Item(await other.Post("ChatStatusCommand", new { Action = "pfx-open", UserName = "alice", Password = "tpw" }), "SecurityStatusResult")["UserName"]);
                }
            }, RepositorySetting);
        }

        [Fact]
        public void ShellMovesACredentialAndStartsAsTheUserOfASecurityFile()
        {
            (int rc, string output) = ShellTests.RunMain("UserCreate CommonName=carol Password=pw\nUserLogin UserName=carol Password=pw\nUserExport Password=tpw\nexit\n",
                "ContainerLocation=" + _dir + "/a/ws", "SecurityDirectory=" + _dir + "/a/sec", RepositorySetting);
            // The transfer code is taken from the shell's JSON output, and it is 20 characters
            // long.
            string code = Regex.Match(output, "\"TransferCode\": \"(\\w+)\"").Groups[1].Value;
            Assert.Equal(20, code.Length);

            (rc, output) = ShellTests.RunMain("UserImport TransferCode=" + code + " Password=tpw\nUserLogin UserName=carol Password=tpw\nexit\n",
                "ContainerLocation=" + _dir + "/b/ws", "SecurityDirectory=" + _dir + "/b/sec", RepositorySetting);
            // The imported user name is "carol/" followed by a suffix.
            Assert.Matches("\"Credential\": {\\s+\"UserName\": \"carol/", output);
            Assert.Matches("\"UserName\": \"carol\",\\s+\"Password\": {}\\s+}\\s*$", output);

            // Started with the imported file, the shell's instructions run as carol.
            (rc, output) = ShellTests.RunMain("UserExport Password=x\nexit\n",
                "ContainerLocation=" + _dir + "/c/ws", "SecurityFile=" + _dir + "/b/sec/PFX/carol.pfx", "SecurityPassword=tpw", RepositorySetting);
            Assert.Matches("\"UserName\": \"carol/\\w+\",\\s+\"TransferCode\": \"\\w{20}\"", output);
            // The wrong password for the security file ends the shell with exit code 7.
            Assert.Equal(7, ShellTests.RunMain("exit\n", "ContainerLocation=" + _dir + "/c/ws", "SecurityFile=" + _dir + "/b/sec/PFX/carol.pfx", "SecurityPassword=bad").rc);
        }

        private static ChangeSet TextSet(string name, string text)
        {
            return ChangeSetFactory.CreateChangeSet().WithElement(WorkspaceTests.TextFile(name, text));
        }

        private static IEnumerable<string> Texts(IEnumerable<ChangeSet> csets)
        {
            // Each change set built by TextSet holds exactly one element, whose content is read
            // back as text.
            return csets.Select(c => new StreamReader(c.Elements.Single().Content.OpenRead()).ReadToEnd());
        }

        [Fact]
        public async Task PullAppliesTheChangeSetsSinceTheLastOneOldestFirst()
        {
            ISecurityContext alice = new PfxProtectionService().OpenCredential(new X509Certificate2Collection(TestCertificates.Create("CN=alice")));
            IRepositoryLocator locator = RepositoryManager.Lookup(_repository.Url);
            // A fresh GUID gives each run a collection URI that no other test has used.
            string uri = "cfs:collection:T" + Guid.NewGuid().ToString("N");
            // The reader has no security context; reading the collection needs none.
            CollectionReplication writer = new CollectionReplication(uri, new[] { locator }, alice), reader = new CollectionReplication(uri, new[] { locator }, null);

            // Before Create, there is no record and no collection security
            // (FileNotFoundException). After Create, the creator is the owner.
            Assert.Null(await reader.ReadRecord());
            await Assert.ThrowsAsync<FileNotFoundException>(() => alice.AcquireCollectionSecurity(uri, locator));
            await writer.Create(ManifestKind.SharedFolder);
            Assert.Equal(alice.UserName, ((CollectionSecurity)await alice.AcquireCollectionSecurity(uri, locator)).Owner);

            await writer.Push(TextSet("a.txt", "1"));
            await writer.Push(TextSet("a.txt", "2"));
            // A push to a different URI must not show up in the reader's pulls.
            await new CollectionReplication(uri + "X", new[] { locator }, alice).Push(TextSet("a.txt", "other"));
            Assert.Equal(new[] { "1", "2" }, Texts(await reader.Pull()));
            // The reader remembers the last change set it applied, so a repeated pull returns
            // nothing. After one more push, it returns only that set.
            Assert.Empty(await reader.Pull());
            await writer.Push(TextSet("b.txt", "3"));
            Assert.Equal(new[] { "3" }, Texts(await reader.Pull()));

            // Nobody published a user of this name.
            using DORLERIAWorkspace workspace = new DORLERIAWorkspace(_dir + "/ws") { DefaultRepository = locator };
            Assert.Null(await workspace.Trust.Lookup("nobody", TrustRelation.User));
        }
    }
}
