using System.Security.Cryptography.X509Certificates;
using Common;
using CUBE4265.Converters;
using CUBE4265.Data;
using CUBE4265.Security;
using CubeRepository;
using DORLERIA;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Repositories;
using DORLERIA.Security;
using MIBEVIA.Data.Consensus;
using MIBEVIA.Exceptions;
using MIBEVIA.Network.Services;
using MIBEVIA.Schemes;
using MIBEVIA.Security;
using Security.Context;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    public class RepositoryTests : IDisposable
    {
        /// <summary>
        /// The directory is not created here; Dispose deletes it only if something created it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "repo-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The singleton's cache directory is captured because the shell run below changes it;
        /// Dispose puts it back.
        /// </summary>
        private readonly string _cache = RepositoryManager.Instance.LocalCacheDirectory;

        public RepositoryTests()
        {
            ObjectFactorySetup.LoadAssemblies(null);
            ObjectFactorySetup.Install();
        }

        public void Dispose()
        {
            RepositoryManager.Instance.LocalCacheDirectory = _cache;
            if (Directory.Exists(_dir))
            {
                Directory.Delete(_dir, true);
            }
        }

        private static CubeRepositoryServer StartRepository(string name = "Local")
        {
            return new CubeRepositoryServer("http://127.0.0.1:" + ShellTests.FreePort() + "/", name, "alice").Start();
        }

        [Fact]
        public void RepositoryControlAndListingTypedAtTheShellReachTheRepository()
        {
            using CubeRepositoryServer repository = StartRepository();
            // Nothing is started on this port, so the listing reports it as unreachable.
            int closed = ShellTests.FreePort();

            (int rc, string output) = ShellTests.RunMain(
                "RepositoryListing Repositories=http://127.0.0.1:" + closed + "/\n"
                + "RepositoryControl Action=voucher-inquiry VoucherCode=V1\n"
                + "RepositoryControl Action=voucher-push\n"
                + "RepositoryControl Action=voucher-push VoucherCode=V1 QuotaRequested=many\nexit\n",
                "ContainerLocation=" + _dir, "LocalCacheDirectory=" + _dir + "/cache", "RepositoryURI=" + repository.Url);

            Assert.Equal(0, rc);
            // The setting is stored as a full path.
            Assert.Equal(Path.GetFullPath(_dir + "/cache"), RepositoryManager.Instance.LocalCacheDirectory);
            Assert.Contains(repository.Url + " 'Local' Read", output);
            Assert.Contains("http://127.0.0.1:" + closed + "/ unreachable:", output);
            Assert.Contains("\"ErrorMessage\": \"voucher unpaid\"", output);
            Assert.Contains("E5311-02: repository '" + repository.Url + "' manifest failed (400): E5314-07: voucher code required.", output);
            Assert.Contains("E5313-02: QuotaRequested 'many' is not a whole number.", output);
        }

        [Fact]
        public async Task RepositoryStatusActionsConnectListAndKeepRepositories()
        {
            using CubeRepositoryServer repository = StartRepository();
            using CubeRepositoryServer other = StartRepository("Other");
            ChatProgram program = new ChatProgram();
            await program.Run(async () =>
            {
                // Location and the advertisement flag are optional, defaulting to null and false.
                Task<JObject> Status(string action, string location = null, bool ads = false)
                {
                    return program.Post("ChatStatusCommand", new { Action = action, Repository = location, EnableAdvertisement = ads });
                }

                // With no credential yet, a connection is anonymous: connected but not writable.
                // Making that repository home is refused, and the default stays on the
                // RepositoryURI setting.
                JToken anonymous = ChatProgram.Item(await Status("repository-connect", other.Url), "RepositoryConnectionStatus");
                Assert.Equal(("Other", true, false), ((string)anonymous["DisplayName"], (bool)anonymous["IsConnected"], (bool)anonymous["IsWritable"]));
                Assert.Equal("RepositoryNotWritable", (string)ChatProgram.Item(await Status("repository-home", other.Url), "RepositoryConnectionStatus")["Disposition"]);
                Assert.Equal(repository.Url, (string)ChatProgram.Item(await Status("session-status"), "SessionStatusResult")["DefaultRepositoryURI"]);

                // Once a credential exists, the same repository is writable, and repository-home
                // switches the default to it.
                await program.Post("ChatStatusCommand", new { Action = "pfx-create", UserName = "alice", Password = "pw1" });
                Assert.True((bool)ChatProgram.Item(await Status("repository-connect", other.Url), "RepositoryConnectionStatus")["IsWritable"]);
                Assert.Null(ChatProgram.Item(await Status("repository-home", other.Url), "RepositoryConnectionStatus")["Error"]);
                Assert.Equal(other.Url, (string)ChatProgram.Item(await Status("session-status"), "SessionStatusResult")["DefaultRepositoryURI"]);

                JToken status = ChatProgram.Item(await Status("repository-status", repository.Url), "RepositoryConnectionStatus");
                Assert.Equal(("Owner", "0 B"), ((string)status["GeneralAccess"], (string)status["CapacityUsed"]));

                JToken listing = ChatProgram.Item(await Status("repository-listing", ads: true), "RepositoryCollection");
                Assert.Equal("Local", (string)listing["Status"].Single(r => (string)r["Location"] == repository.Url)["DisplayName"]);
                JToken proposals = ChatProgram.Item(await Status("repository-catalog-proposals"), "RepositoryAdvertisementCollection");
                Assert.Contains(repository.Url, proposals["Items"].Select(a => (string)a["Location"]));

                // Search priority follows the order of adding (0, then 1), and repositories.json
                // keeps that order.
                Assert.Equal(0, (int)ChatProgram.Item(await Status("repository-catalog-add", repository.Url), "RepositoryConnectionStatus")["SearchPriority"]);
                Assert.Equal(1, (int)ChatProgram.Item(await Status("repository-catalog-add", other.Url), "RepositoryConnectionStatus")["SearchPriority"]);
                Assert.Equal(new[] { repository.Url, other.Url },
                    JArray.Parse(File.ReadAllText(Path.Combine(program.Dir, "cache", "repositories.json"))).Select(r => (string)r["Location"]));
            }, "RepositoryURI=" + repository.Url);
        }

        [Fact]
        public async Task VoucherActionsAnswerUnpaidUntilPaidThenBuyCapacityAndQuota()
        {
            using CubeRepositoryServer repository = StartRepository();
            ChatProgram program = new ChatProgram();
            await program.Run(async () =>
            {
                async Task<JToken> Voucher(object command)
                {
                    return ChatProgram.Item(await program.Post("RepositoryVoucherCommand", command), "RepositoryVoucherResult");
                }

                // Before any credential exists, the voucher options name no repository.
                Assert.Null((await Voucher(new { Action = "voucher-options" }))["Repository"]);
                await program.Post("ChatStatusCommand", new { Action = "pfx-create", UserName = "alice", Password = "pw1" });
                JToken unpaid = await Voucher(new { Action = "voucher-push", VoucherCode = "V1", CapacityRequested = "1048576" });
                Assert.Equal(("voucher unpaid", false), ((string)unpaid["ErrorMessage"], (bool)unpaid["PurchaseSuccessful"]));

                // The paid voucher grants 1L << 30 = 1,073,741,824 bytes (1024 MB) and a quota of
                // 10. Pushing 1 MB and 4 leaves limits of 1023.0 MB and 6.
                repository.AddPaidVoucher("V1", 1L << 30, 10);
                JToken push = await Voucher(new { Action = "voucher-push", VoucherCode = "V1", CapacityRequested = "1048576", QuotaRequested = "4" });
                Assert.Equal(("1.0 MB", "4", "1023.0 MB", "6", true, true),
                    ((string)push["CapacityPurchased"], (string)push["QuotaPurchased"], (string)push["CapacityLimit"], (string)push["QuotaLimit"], (bool)push["PurchaseSuccessful"], (bool)push["FromVoucher"]));
                JToken inquiry = await Voucher(new { Action = "voucher-inquiry", VoucherCode = "V1" });
                // An inquiry reports the remaining limits without making a purchase.
                Assert.Equal(("1023.0 MB", false), ((string)inquiry["CapacityLimit"], (bool)inquiry["PurchaseSuccessful"]));
                // Bob asks for 9 but gets only the remaining 6, which leaves a limit of 0.
                JToken setup = await Voucher(new { Action = "voucher-setup", VoucherCode = "V1", ActorUserName = "bob", QuotaRequested = "9" });
                Assert.Equal(("bob", "6", "0", true), ((string)setup["UserName"], (string)setup["QuotaPurchased"], (string)setup["QuotaLimit"], (bool)setup["CanPurchase"]));

                JToken status = ChatProgram.Item(await program.Post("ChatStatusCommand", new { Action = "repository-status", Repository = repository.Url }), "RepositoryConnectionStatus");
                Assert.Equal(("1.0 MB", "4"), ((string)status["CapacityPurchased"], (string)status["QuotaAsserted"]));
            }, "RepositoryURI=" + repository.Url);
        }

        [Fact]
        public async Task TheClientPagesThroughSignedAttachmentsAndReportsRefusals()
        {
            using CubeRepositoryServer repository = StartRepository();
            IRepositoryLocator locator = RepositoryManager.Lookup(repository.Url);
            PfxProtectionService protection = new PfxProtectionService();
            ISecurityContext alice = protection.OpenCredential(TestCertificates.Create("CN=alice"));
            ISecurityContext bob = protection.OpenCredential(TestCertificates.Create("CN=bob"));
            // The anchor is the SHA-256 of "topic". The 45 items carry single-byte contents 0 to
            // 44.
            byte[] anchor = "topic".ToSHA256();
            for (int i = 0; i < 45; i++)
            {
                await locator.AttachSigned(alice, anchor, "test/item", new[] { (byte)i });
            }
            // This attachment has another content type, so the "test/item" queries never return
            // it.
            await locator.AttachSigned(alice, anchor, "test/other", new byte[] { 99 });

            // Three pages, each attachment once, the newest first; after a time, only the later.
            List<AttachResult> all = await locator.QueryAll(bob, anchor, "test/item");
            Assert.Equal(Enumerable.Range(0, 45).Reverse().Select(i => (byte)i), all.Select(a => a.Content.Single()));
            // With the newest first, all[5] holds content 39. Only 40 to 44 are later, which makes
            // 5.
            Assert.Equal(5, (await locator.QueryAll(bob, anchor, "test/item", false, all[5].UpdateTime)).Count);

            // The signature comes back with the attachment and verifies with the public key alone.
            AttachmentSignature signature = all[0].Signatures.Single();
            AttachmentSignatureFormatter verifier = new AttachmentSignatureFormatter(new X509AttachmentSigner(X509CertificateLoader.LoadCertificate(alice.GetEncodedCertificate())));
            Assert.Equal(alice.UserName, signature.UserName);
            Assert.True(verifier.VerifySignature(new AttachmentToBeSigned(anchor, all[0]), signature));
            // Swapping in another attachment's content key breaks verification, so the key is
            // covered by the signature.
            all[0].ContentKey = all[1].ContentKey;
            Assert.False(verifier.VerifySignature(new AttachmentToBeSigned(anchor, all[0]), signature));

            // A connection without a credential is refused with 403 and E5314-04.
            ApplicationException refused = await Assert.ThrowsAsync<ApplicationException>(() => locator.Connect(null).Attach(anchor, new[] { new AttachParameters { ContentType = "test/item", Content = new byte[1] } }));
            Assert.StartsWith("E5311-02: repository '" + repository.Url + "' attach failed (403): E5314-04:", refused.Message);
        }

        [Fact]
        public async Task ConsensusStoreGivesTheNewestSignedStateToRegisteredMinters()
        {
            using CubeRepositoryServer repository = StartRepository();
            SchemeManifestDocument manifest = new SchemeManifestDocument();
            // The scheme points its coin repository at the test server and names the minter group
            // "minters".
            manifest.LoadXml("<Scheme xmlns='urn:mibevia.net:scheme'><SchemeURI>urn:test:scheme</SchemeURI><CoinRepositoryURI>" + repository.Url
                + "</CoinRepositoryURI><MinterGroupName>minters</MinterGroupName></Scheme>");
            MIBEVIA.Security.ICredential alice = X509Credential.OpenCertificate(TestCertificates.Create("CN=alice"));
            X509Certificate2 bobcertificate = TestCertificates.Create("CN=bob");
            byte[] account = "account".ToSHA256();

            CubeConsensusSystem validator = new CubeConsensusSystem(manifest, alice, false);
            await validator.Attach(account, new AccountState { LastBlockSequence = 1 }, DateTime.UtcNow);
            await validator.Attach(account, new AccountState { LastBlockSequence = 2 }, DateTime.UtcNow);
            // Of two states attached to one account, the later one is returned. An account with no
            // state gives null.
            Assert.Equal(2L, (await validator.QueryAccountState(account)).LastBlockSequence);
            Assert.Null(await validator.QueryAccountState("none".ToSHA256()));

            // A minter reads the group's states once its membership is found and registered.
            CubeConsensusSystem minter = new CubeConsensusSystem(manifest, X509Credential.OpenCertificate(bobcertificate), true) { SignerLookup = name => Task.FromResult(alice) };
            await Assert.ThrowsAsync<MembershipException>(() => minter.QueryAccountState(account));
            // Bob's user name comes from his certificate and is the name used in the membership
            // key.
            string bob = new PfxProtectionService().OpenCredential(bobcertificate).UserName;
            await minter.Attach(SchemeComputations.GetServiceMembershipConsensusKey(manifest, bob, "minter"), new ServiceMembership { CertificateData = bobcertificate.RawData }, DateTime.UtcNow);
            // The membership is invalidated before the query is repeated; the query then succeeds.
            minter.InvalidateMembership();
            Assert.Equal(2L, (await minter.QueryAccountState(account)).LastBlockSequence);
        }

        [Fact]
        public void AttachmentSignaturesCoverAnchorContentSignerAndTime()
        {
            X509Certificate2 certificate = TestCertificates.Create("CN=alice");
            SignerReference alice = new SignerReference { UserName = "alice/K1", KeyIdentifier = "K1" };
            AttachParameters attachment = new AttachParameters { ContentType = "mibevia/coin", ContentKey = new byte[] { 1, 2, 3 } };
            byte[] anchor = "anchor".ToSHA256();
            // A fixed UTC time lets the timestamp be compared exactly.
            DateTime time = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
            AttachmentSignature signature = new AttachmentSignatureFormatter(new X509AttachmentSigner(certificate)).ComputeSignature(alice, new AttachmentToBeSigned(anchor, attachment), time);
            Assert.Equal(("alice/K1", "K1", time), (signature.UserName, signature.KeyIdentifier, signature.Timestamp));

            // The public key alone verifies what the repository gives back.
            AttachmentSignatureFormatter verifier = new AttachmentSignatureFormatter(new X509AttachmentSigner(X509CertificateLoader.LoadCertificate(certificate.RawData)));
            // The stored result carries the same type and key as the signed parameters, so a
            // signature made over one verifies against the other.
            AttachResult stored = new AttachResult { ContentType = "mibevia/coin", ContentKey = new byte[] { 1, 2, 3 } };
            Assert.True(verifier.VerifySignature(new AttachmentToBeSigned(anchor, stored), signature));
            // The anchor, the content key and the timestamp are each covered: changing any one of
            // them fails verification.
            Assert.False(verifier.VerifySignature(new AttachmentToBeSigned("other".ToSHA256(), stored), signature));
            stored.ContentKey = new byte[] { 1, 2, 4 };
            Assert.False(verifier.VerifySignature(new AttachmentToBeSigned(anchor, stored), signature));
            stored.ContentKey = new byte[] { 1, 2, 3 };
            signature.Timestamp = time.AddSeconds(1);
            Assert.False(verifier.VerifySignature(new AttachmentToBeSigned(anchor, stored), signature));

            // A certificate loaded from raw data alone cannot sign, which gives E5311-01.
            Assert.Contains("E5311-01:", Assert.ThrowsAny<Exception>(() => new X509AttachmentSigner(X509CertificateLoader.LoadCertificate(certificate.RawData)).Sign(new byte[1])).Message);
        }

        [Fact]
        public void RepositoryLocatorsCollectionURIsAndCapacityFollowTheirRules()
        {
            RepositoryManager manager = RepositoryManager.Instance;
            // A blank location yields null, and a relative one throws E5312-01.
            Assert.Null(manager.GetRepositoryLocator(" "));
            Assert.Contains("E5312-01:", Assert.Throws<ArgumentException>(() => manager.GetRepositoryLocator("repo/relative")).Message);
            int port = ShellTests.FreePort();
            // The scheme and host are lowercased and a trailing slash is added. The normalized
            // form maps to the same locator instance.
            IRepositoryLocator locator = RepositoryManager.Lookup("HTTP://LocalHost:" + port);
            Assert.Same(locator, manager.GetRepositoryLocator("http://localhost:" + port + "/"));
            Assert.Equal("http://localhost:" + port + "/", locator.Location);
            Assert.Contains(locator, manager.Locators);
            Assert.IsType<RepositoryAccessContext>(locator.GetRepositoryService<IRepositoryStatusInquiry>(null));
            // A service type the locator does not offer throws E5312-02.
            Assert.Contains("E5312-02:", Assert.Throws<NotSupportedException>(() => (object)locator.GetRepositoryService<IDisposable>(null)).Message);

            // The same people in any order, once each, share one conversation; a discriminator
            // or another kind makes another.
            string uri = PublicationOperations.CreateCollectionURI(ManifestKind.ChatConversation, new[] { "bob", "alice", "bob" });
            Assert.Matches("^cfs:collection:[A-Z2-7]{32}$", uri);
            Assert.Equal(uri, PublicationOperations.BuildConversationURI(null, new[] { "alice", "bob" }));
            Assert.NotEqual(uri, PublicationOperations.BuildConversationURI("topic", new[] { "alice", "bob" }));
            Assert.NotEqual(uri, PublicationOperations.CreateCollectionURI(ManifestKind.SharedFolder, new[] { "alice", "bob" }));
            // Without arguments, each call returns a new random URI.
            Assert.NotEqual(PublicationOperations.CreateCollectionURI(), PublicationOperations.CreateCollectionURI());
            // Substring(15) drops "cfs:collection:", which is 15 characters long.
            Assert.Equal("/conversations/" + uri.Substring(15), PublicationOperations.BuildConversationMountPath(uri, ManifestKind.ChatConversation));
            Assert.Matches("^[a-z2-7]{16}$", PublicationOperations.CreateRandomFileName());

            // Values below 1024 stay in bytes, and 3L << 29 = 1,610,612,736 bytes is 1.5 GB. The
            // sign is kept, and 1L << 50 is still shown in TB as 1024.0 TB.
            Assert.Equal(new[] { "0 B", "1023 B", "1.0 KB", "1.0 MB", "1.5 GB", "-2.0 KB", "1024.0 TB" },
                new[] { 0L, 1023, 1024, 1 << 20, 3L << 29, -2048, 1L << 50 }.Select(CapacityConverter.FormatCapacity));
            Assert.Equal("1,234,567", CapacityConverter.FormatQuota(1234567));
        }
    }
}
