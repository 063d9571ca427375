using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using Applications.Chat.Data;
using Applications.Chat.Serialization;
using Common;
using Common.Collections;
using CUBE4265.Operations.Tasks;
using CubeRepository;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Messages;
using DORLERIA.Messages.Data;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Security;
using Newtonsoft.Json.Linq;
using Security.Context;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Publishing, search, messages and postings against the repository stand-in.
    /// </summary>
    public class PublicationTests : IDisposable
    {
        private readonly CubeRepositoryServer _repository = new CubeRepositoryServer("http://127.0.0.1:" + ShellTests.FreePort() + "/", "Local", null).Start();

        /// <summary>
        /// RepositoryManager is process-wide. Tests below change its cache directory, so the
        /// previous one is kept here and restored in Dispose.
        /// </summary>
        private readonly string _cache = RepositoryManager.Instance.LocalCacheDirectory;

        public PublicationTests()
        {
            ObjectFactorySetup.LoadAssemblies(null);
            ObjectFactorySetup.Install();
        }

        /// <summary>
        /// The setting each ChatProgram is started with, pointing it at this test's repository.
        /// </summary>
        private string RepositoryURI => "RepositoryURI=" + _repository.Url;

        public void Dispose()
        {
            RepositoryManager.Instance.LocalCacheDirectory = _cache;
            _repository.Dispose();
        }

        private static JToken Item(JObject result, string type)
        {
            return ChatProgram.Item(result, type);
        }

        /// <summary>
        /// Creates the user, logs in and mounts the inventory.
        /// </summary>
        private static async Task Login(ChatProgram program, string user)
        {
            // pfx-create makes the user's credential under the given password. The user is then
            // logged in, and the inventory is mounted.
            await program.Post("ChatStatusCommand", new { Action = "pfx-create", UserName = user, Password = "pw" });
            await program.Post("ChatStatusCommand", new { Action = "inventory-mount" });
        }

        private static JObject Properties(string json)
        {
            // $type comes first because Json.NET by default only reads type metadata from an
            // object's first property.
            return JObject.Parse("{\"$type\":\"Applications.Chat.Data.PublicationProperties\"," + json + "}");
        }

        [Fact]
        public async Task PublishedFolderAndProfileAreFoundCommentedAndHonored()
        {
            ChatProgram alice = new ChatProgram();
            await alice.Run(async () =>
            {
                await Login(alice, "alice");
                await alice.Post("ChatWriteCommand", new { Action = "directory-create", LogicalPath = "@", Argument = "news" });
                JObject publish = JObject.FromObject(new { Action = "manifest-publish", LogicalPath = "@/news", Template = "PublicationFrame" });
                publish["Argument"] = Properties("\"DisplayName\":\"News\",\"KeywordInfos\":{\"Keywords\":[{\"Text\":\"news\"}]}");
                await alice.Post("ChatManifestCommand", publish);
                string pid = (string)Item(await alice.Post("ChatReadCommand", new { Action = "publication-properties", LogicalPath = "@/news" }), "PublicationProperties")["PublicationIdentifier"];
                // A published folder gets a "urn:dorleria:" identifier, which then serves as its
                // URI.
                Assert.StartsWith("urn:dorleria:", pid);
                // Kept as a function so the same URI can be inquired again after the honoration
                // below.
                Func<Task<JToken>> uriinfo = async () => Item(await alice.Post("ChatStatusCommand", new { Action = "uri-info", URI = pid }), "UriInfoResult");
                JToken info = await uriinfo();
                Assert.Equal(("News", "dorleria:psr:PublicationFrame", "{CHAT.R.PublicationFrame.Icon}"), ((string)info["Title"], (string)info["ManifestKind"], (string)info["IconRID"]));

                JObject profile = JObject.FromObject(new { Action = "profile-publish" });
                profile["Properties"] = Properties("\"DisplayName\":\"Alice\"");
                await alice.Post("ChatStatusCommand", profile);
                Assert.True((bool)Item(await alice.Post("ChatStatusCommand", new { Action = "workspace-status" }), "WorkspaceStatus")["IsUserPublished"]);

                JToken found = Item(await alice.Post("SearchCommand", new { SearchText = "news" }), "SearchResultCollection")["Results"];
                Assert.Equal(("News", pid), ((string)found.Single()["Title"], (string)found.Single()["PublicationIdentifier"]));
                // A word no publication carries as a keyword finds nothing.
                Assert.Empty(Item(await alice.Post("SearchCommand", new { SearchText = "nothinghasthis" }), "SearchResultCollection")["Results"]);

                await alice.Post("ChatWriteCommand", new { Action = "chat-item", LogicalPath = "@/news", Content = "nice" });
                string posting = (string)Item(await alice.Post("ChatReadCommand", new { Action = "comment-listing", LogicalPath = "@/news" }), "PostingCollection")["Items"].Single()["WorkspaceURI"];
                using HttpClient client = new HttpClient();
                // Location ends in a slash and WorkspaceURI has none, so they join directly.
                Assert.Contains("nice", await client.GetStringAsync(alice.Location + posting + "/body.html"));

                await alice.Post("ChatWalletCommand", new { Action = "voucher-honoration-bind", PublicationIdentifier = pid, AccountURI = "a1", BlockKey = "K" });
                // Binding an honoration adds an event to the publication's history. The event
                // refers to the account and block as "wallet:a1/K".
                JToken honored = (await uriinfo())["Elements"].Single()["History"].Single();
                Assert.Equal((0, "HonoredBy", "wallet:a1/K"), ((int)honored["EventKind"], (string)honored["References"][0]["Relation"], (string)honored["References"][0]["PublicationIdentifier"]));
            }, RepositoryURI);
        }

        [Fact]
        public async Task CreateFollowsTheSiteInfoAndTheHostedTemplate()
        {
            using CubeRepositoryServer other = new CubeRepositoryServer("http://127.0.0.1:" + ShellTests.FreePort() + "/", "Other", null).Start();
            ChatProgram alice = new ChatProgram();
            await alice.Run(async () =>
            {
                // Validated before anyone logs in.
                JObject validate = JObject.FromObject(new { Action = "validate", CollectionTemplate = "SharedFolder", LogicalName = "team", CreateIf = true });
                validate["Properties"] = Properties("\"AccessControl\":{\"Entries\":[{\"UserName\":\"bob\",\"Permission\":\"write\"}]}");
                // The path comes from the SharedFolder template and the logical name "team",
                // before any user exists.
                Assert.Equal("/shared/team", (string)Item(await alice.Post("ChatCreateCommand", validate), "ChatCreateResult")["PresentationPath"]);

                await Login(alice, "alice");
                JObject mount = JObject.FromObject(new { Action = "mount", CollectionTemplate = "SharedFolder", LogicalName = "team", CreateIf = true });
                mount["Properties"] = Properties("\"DisplayName\":\"Team\"");
                string uri = (string)Item(await alice.Post("ChatCreateCommand", mount), "ChatCreateResult")["CollectionURI"];
                // A web page that names the collection and its repository stands for them.
                await alice.Post("ChatWriteCommand", new { LogicalPath = "/shared/team/site.html", Content = "<html><head><meta name='cfs:collection-uri' content='" + uri + "'><meta name='cfs:repository' content='" + other.Url + "'></head></html>" });
                JToken site = Item(await alice.Post("ChatCreateCommand", new { CollectionURI = alice.Location + "shared/team/site.html" }), "ChatCreateResult");
                // Creating from the page's URL resolves to the same mount path and reports the
                // named repository as the location.
                Assert.Equal(("/shared/team", other.Url), ((string)site["PresentationPath"], (string)site["RepositoryLocation"]));
                // Mounted again with another template, it is published as what its manifest is.
                await alice.Post("ChatCreateCommand", new { Action = "mount", CollectionURI = uri, CollectionTemplate = "ChatConversation" });
                // The manifest written at first mount keeps the kind SharedFolder, whatever
                // template the later mount names.
                Assert.Equal("SharedFolder", (string)Item(await alice.Post("ChatReadCommand", new { Action = "properties", LogicalPath = "/shared/team" }), "PublicationProperties")["Kind"]);
            }, RepositoryURI);
        }

        [Fact]
        public async Task MessageSentOnOneProgramIsReceivedOnTheOther()
        {
            ChatProgram bob = new ChatProgram();
            ChatProgram alice = new ChatProgram();
            await using (await bob.StartProcess(RepositoryURI))
            {
                await Login(bob, "bob");
                await alice.Run(async () =>
                {
                    await Login(alice, "alice");
                    using ClientWebSocket socket = new ClientWebSocket();
                    // The socket is served at the same address as the HTTP API.
                    await socket.ConnectAsync(new Uri(alice.Location.Replace("http:", "ws:")), CancellationToken.None);
                    string logs = new ChatApiSerializer().Serialize(new UILogMessageCollection { Messages = new List<UILogMessage>() });
                    await socket.SendAsync(System.Text.Encoding.UTF8.GetBytes(logs), WebSocketMessageType.Text, true, CancellationToken.None);
                    // The reply shows that the socket is answered before the message is sent, so
                    // the change notification that follows can be read from it.
                    Assert.IsType<UILogResult>(await ChatServerTests.Receive(socket));
                    JObject send = JObject.FromObject(new { Action = "message-send", LogicalPath = "chat:message-drafts", DisplayName = "Hi", Content = "<p>hi</p>" });
                    send["AccessControl"] = JObject.Parse("{\"$type\":\"Applications.Chat.Data.AccessControlCollection\",\"Entries\":[{\"$type\":\"Applications.Chat.Data.AccessControlEntry\",\"UserName\":\"bob\",\"Permission\":\"recipient\"}]}");
                    JToken written = Item(await alice.Post("ChatWriteCommand", send), "ChatWriteResult");
                    string pid = (string)written["PublicationIdentifier"];
                    Assert.StartsWith("urn:dorleria:", pid);
                    // The socket is told of the message's folder, its manifest now listing the publication.
                    ChangeNotificationCollection told;
                    // Other socket messages are skipped until one names the message's destination
                    // folder.
                    while ((told = await ChatServerTests.Receive(socket) as ChangeNotificationCollection) == null || !told.Records.Any(r => r.URI == (string)written["Destination"]))
                    {
                    }

                    // Bob lists exactly one message, received under the same identifier alice's
                    // write returned.
                    JToken received = Item(await bob.Post("ChatReadCommand", new { Action = "message-listing", LogicalPath = "@" }), "MessageCollection")["Messages"].Single();
                    Assert.Equal(("Hi", "Received", pid), ((string)received["DisplayName"], (string)received["MessageDisposition"], (string)received["PublicationIdentifier"]));
                    Assert.Equal("{CHAT.R.Message.Indicator.Received}", (string)received["Indicators"][0]);
                    JToken view = Item(await bob.Post("ChatReadCommand", new { Action = "message-view", LogicalPath = "@", PublicationIdentifier = pid }), "ChatReadResult");
                    Assert.Equal(pid, (string)view["PublicationIdentifier"]);
                    using HttpClient client = new HttpClient();
                    // BaseURI starts with a slash, so the trailing slash of Location is trimmed to
                    // avoid a double slash.
                    Assert.Equal("<p>hi</p>", await client.GetStringAsync(bob.Location.TrimEnd('/') + (string)view["BaseURI"] + "/body.html"));
                    JToken sent = Item(await alice.Post("ChatReadCommand", new { Action = "message-listing", LogicalPath = "@" }), "MessageCollection")["Messages"].Single();
                    Assert.Equal(("Hi", "Sent", "{CHAT.R.Message.Indicator.Sent}"), ((string)sent["DisplayName"], (string)sent["MessageDisposition"], (string)sent["Indicators"][0]));
                }, RepositoryURI);
            }
        }

        [Fact]
        public async Task FoundPublicationTakesCommentsOnAnotherProgramButNoWrites()
        {
            ChatProgram omar = new ChatProgram();
            ChatProgram nadia = new ChatProgram();
            await using (await omar.StartProcess(RepositoryURI))
            {
                await Login(omar, "omar");
                await nadia.Run(async () =>
                {
                    await Login(nadia, "nadia");
                    await nadia.Post("ChatWriteCommand", new { Action = "directory-create", LogicalPath = "@", Argument = "birds" });
                    JObject publish = JObject.FromObject(new { Action = "manifest-publish", LogicalPath = "@/birds", Template = "PublicationFrame" });
                    publish["Argument"] = Properties("\"DisplayName\":\"Birds\",\"KeywordInfos\":{\"Keywords\":[{\"Text\":\"heron\"}]}");
                    await nadia.Post("ChatManifestCommand", publish);
                    await nadia.Post("ChatWriteCommand", new { Action = "chat-item", LogicalPath = "@/birds", Content = "nadia saw one" });
                    string found = (string)Item(await omar.Post("SearchCommand", new { SearchText = "heron" }), "SearchResultCollection")["Results"].Single()["SearchResultURI"];
                    // A search result from another user's publication is reached under "/~/".
                    Assert.StartsWith("/~/", found);

                    await omar.Post("ChatWriteCommand", new { Action = "chat-item", LogicalPath = found, Content = "omar saw two" });
                    using HttpClient client = new HttpClient();
                    Func<ChatProgram, string, Task<string>> comments = async (program, path) =>
                    {
                        JToken items = Item(await program.Post("ChatReadCommand", new { Action = "comment-listing", LogicalPath = path }), "PostingCollection")["Items"];
                        // The bodies are joined with "|" in listing order.
                        return string.Join("|", await Task.WhenAll(items.Select(i => client.GetStringAsync(program.Location + (string)i["WorkspaceURI"] + "/body.html"))));
                    };
                    // (?s) lets ".*" span line breaks in the bodies. Both programs list nadia's
                    // comment before omar's.
                    Assert.Matches("(?s)nadia saw one.*\\|.*omar saw two", await comments(omar, found));
                    Assert.Matches("(?s)nadia saw one.*\\|.*omar saw two", await comments(nadia, "@/birds"));

                    // The last argument expects the write to fail. The URL check below shows no
                    // file was made.
                    await omar.Post("ChatWriteCommand", new { Action = "write-default", LogicalPath = found + "/x.txt", Content = "no" }, true);
                    Assert.Equal(System.Net.HttpStatusCode.NotFound, (await client.GetAsync(omar.Location.TrimEnd('/') + found + "/x.txt")).StatusCode);
                }, RepositoryURI);
            }
        }

        [Fact]
        public void PublishTypedAtTheShellPublishesAFolderAndDeleteDetachesIt()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            // Both shell runs use the same directories, so carol's credential and workspace from
            // the first run are there for the second.
            string[] settings = { "ContainerLocation=" + dir + "/ws", "SecurityDirectory=" + dir + "/sec", "LocalCacheDirectory=" + dir + "/cache", RepositoryURI };
            // The keyword's SHA-256 is the anchor the shell's Publish registers, so this counts
            // what a search on it finds.
            Func<int> found = () => new SearchTask(RepositoryManager.Lookup(_repository.Url), null).WithAnchors(new List<byte[]> { "shellnotes".ToSHA256() }).Start().Result.Manifests.Length;
            (int rc, string output) = ShellTests.RunMain("UserCreate CommonName=carol Password=pw\nUserLogin UserName=carol Password=pw\n"
                + "CollectionMount CollectionURI=cfs:collection:P1 MountPath=/private/p1 CreateIf=true\n"
                + "Publish WorkingDirectory=/private/p1 Kind=PublicationFrame DisplayName=Notes Keywords=shellnotes\nexit\n", settings);
            Assert.Equal(0, rc);
            // 32 characters from the alphabet A-Z and 2-7 carry 32 × 5 = 160 bits.
            Assert.Matches("\"PublicationIdentifier\": \"urn:dorleria:[A-Z2-7]{32}\"", output);
            Assert.Equal(1, found());

            output = ShellTests.RunMain("UserLogin UserName=carol Password=pw\nDelete Path=/private/p1 RecallIf=true\nexit\n", settings).output;
            // No error code starting with E5 is printed.
            Assert.DoesNotContain("E5", output);
            // Deleting with RecallIf withdraws the publication, so the anchor finds nothing.
            Assert.Equal(0, found());
        }

        private static ISecurityContext User(string name)
        {
            // Opens a credential from a certificate generated with the given common name.
            return new PfxProtectionService().OpenCredential(new X509Certificate2Collection { TestCertificates.Create("CN=" + name) });
        }

        private static Task<PublicationResult> Publish(IRepositoryLocator repository, ISecurityContext author, byte[] anchor, PublicationManifestHeader header, params string[] readers)
        {
            // The publication is anchored twice: under the given anchor, and under the SHA-256 of
            // its own identifier, so it can also be found by identifier.
            PublishTask task = new PublishTask(ChangeSetFactory.CreateChangeSet().WithElement(WorkspaceTests.TextFile("body.html", header.DisplayName)), repository, author, "dorleria/publication")
                .WithAnchors(new[] { anchor, header.PublicationIdentifier.ToSHA256() }).WithHeader(header);
            foreach (string reader in readers)
            {
                // Each named reader is granted the "recipient" permission. With no readers, none
                // are granted.
                task.WithAccess(reader, "recipient");
            }
            return task.Start();
        }

        [Fact]
        public async Task WhatOthersMayReadOfAPublicationIsWhatItsReadersAllow()
        {
            // A fresh cache directory keeps manifests cached by other tests out of these searches.
            RepositoryManager.Instance.LocalCacheDirectory = Directory.CreateTempSubdirectory().FullName;
            IRepositoryLocator repository = RepositoryManager.Lookup(_repository.Url);
            ISecurityContext alice = User("alice"), bob = User("bob"), carol = User("carol");
            await Publish(repository, alice, "topic".ToSHA256(), new PublicationManifestHeader { PublicationIdentifier = "urn:dorleria:OPEN", DisplayName = "open" });
            await Publish(repository, alice, "topic".ToSHA256(), new PublicationManifestHeader { PublicationIdentifier = "urn:dorleria:SHUT", DisplayName = "shut" }, bob.UserName);
            Func<ISecurityContext, IRepositoryLocator[], Task<string[]>> search = async (user, repositories) =>
                (await new SearchTask(repository, user).WithRepositories(new OrderedSet<IRepositoryLocator>(repositories)).WithAnchors(new List<byte[]> { "topic".ToSHA256() }).Start())
                .Manifests.Select(m => m.DisplayName).OrderBy(n => n).ToArray();

            // Without readers anyone, even anonymous, reads it; with them only they and the author.
            Assert.Equal(new[] { "open", "shut" }, await search(bob, new IRepositoryLocator[0]));
            Assert.Equal(new[] { "open", "shut" }, await search(alice, new IRepositoryLocator[0]));
            Assert.Equal(new[] { "open" }, await search(carol, new IRepositoryLocator[0]));
            // A null user searches anonymously.
            Assert.Equal(new[] { "open" }, await search(null, new IRepositoryLocator[0]));
            // A repository that cannot be reached is left out of the search; no anchor finds nothing.
            Assert.Equal(new[] { "open" }, await search(carol, new[] { RepositoryManager.Lookup("http://127.0.0.1:" + ShellTests.FreePort() + "/"), repository }));
            Assert.Empty((await new SearchTask(repository, bob).Start()).Manifests);

            // Another user finds the message to him by its identifier; a third does not.
            using DORLERIAWorkspace workspace = new DORLERIAWorkspace(Directory.CreateTempSubdirectory().FullName) { DefaultRepository = repository, DefaultSecurity = bob };
            // Addressed to bob's inbox anchor, readable by bob and by alice as author.
            await Publish(repository, alice, MessageManager.GetInboxAnchor(bob.UserName), new PublicationManifestHeader { PublicationIdentifier = "urn:dorleria:MSG", Kind = "Message", DisplayName = "hi", Author = alice.UserName }, bob.UserName, alice.UserName);
            MessageResult message = await workspace.Messages.GetMessage("urn:dorleria:MSG");
            Assert.Equal(("hi", MessageDisposition.Received), (message.DisplayName, message.Disposition));
            workspace.DefaultSecurity = carol;
            // Carol is not among the readers, so she gets null rather than an error.
            Assert.Null(await workspace.Messages.GetMessage("urn:dorleria:MSG"));
        }

        [Fact]
        public async Task MessageListingFiltersSortsAndPagesCountingBeforePaging()
        {
            RepositoryManager.Instance.LocalCacheDirectory = Directory.CreateTempSubdirectory().FullName;
            IRepositoryLocator repository = RepositoryManager.Lookup(_repository.Url);
            ISecurityContext alice = User("alice"), bob = User("bob");
            // Published in the order b, a, c, which is what publication-time order returns.
            foreach ((string name, string intent) in new[] { ("b", "x"), ("a", null), ("c", "x") })
            {
                await Publish(repository, alice, MessageManager.GetInboxAnchor(bob.UserName), new PublicationManifestHeader
                {
                    PublicationIdentifier = "urn:dorleria:" + name.ToUpperInvariant(), Kind = "Message", DisplayName = name, MessageIntent = intent, Author = alice.UserName
                }, bob.UserName, alice.UserName);
            }
            using DORLERIAWorkspace workspace = new DORLERIAWorkspace(Directory.CreateTempSubdirectory().FullName) { DefaultRepository = repository, DefaultSecurity = bob };
            Func<MessageReadingParameters, Task<(int, string)>> read = async parameters =>
            {
                MessageReadingResult result = await workspace.Messages.Read(parameters);
                return (result.TotalCount, string.Concat(result.Messages.Select(m => m.DisplayName)));
            };

            // By publication time, oldest first, when no key is given; all without Fetch.
            Assert.Equal((3, "bac"), await read(new MessageReadingParameters()));
            // By name descending: c, b, a. Offset 1 with Fetch 1 leaves b, while the count stays
            // 3.
            Assert.Equal((3, "b"), await read(new MessageReadingParameters { SortingKey = "DisplayName", Descending = true, Offset = 1, Fetch = 1 }));
            List<MessageReadingFilter> intents = new List<MessageReadingFilter> { new MessageReadingFilter { Property = "MessageIntent", Value = "x" } };
            // Intent "x" matches b and c, so the count is 2. Offset 1 leaves c.
            Assert.Equal((2, "c"), await read(new MessageReadingParameters { Filters = intents, Offset = 1, Fetch = 5 }));
            // Every message addressed to bob is Received, so this filter keeps all three.
            Assert.Equal((3, "bac"), await read(new MessageReadingParameters { Filters = new List<MessageReadingFilter> { new MessageReadingFilter { Property = "Disposition", Value = "Received" } } }));
            // An unknown filter property is refused with an ArgumentException.
            Assert.StartsWith("E5317-02:", (await Assert.ThrowsAsync<ArgumentException>(() => workspace.Messages.Read(new MessageReadingParameters { Filters = new List<MessageReadingFilter> { new MessageReadingFilter { Property = "Nope" } } }))).Message);
        }
    }
}
