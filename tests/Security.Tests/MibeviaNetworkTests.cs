using System.IO;
using System.Text;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Sockets;
using CubeRepository;
using MIBEVIA.Configuration;
using MIBEVIA.Converters;
using MIBEVIA.Data;
using MIBEVIA.Messages;
using MIBEVIA.Network;
using MIBEVIA.Schemes;
using MIBEVIA.Security;
using MibeviaHost;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The repository stand-in and the MIBEVIA host, started once for the tests that use them.
    /// </summary>
    public sealed class MibeviaHostFixture : IAsyncLifetime
    {
        /// <summary>
        /// Credentials are cached by name, so reopening an account gets the same certificate. A new
        /// certificate would give a new key identifier, hence a different account identifier, and
        /// the blocks file would no longer be that account's.
        /// </summary>
        private readonly Dictionary<string, MIBEVIA.Security.ICredential> _credentials = new Dictionary<string, MIBEVIA.Security.ICredential>();

        /// <summary>
        /// A fresh folder per fixture instance keeps runs from sharing block files. DisposeAsync
        /// deletes it with everything under it.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "mibevia-" + Guid.NewGuid().ToString("N"));

        public CubeRepositoryServer Repository { get; private set; }

        public SchemeHost Host { get; private set; }

        public string SchemeURI => Host.Settings.SchemeURI;

        public async Task InitializeAsync()
        {
            Repository = new CubeRepositoryServer("http://127.0.0.1:" + ShellTests.FreePort() + "/", "Local", null).Start();
            // One port is drawn and used for both NetworkPort and NetworkPortals, so the portal
            // the host announces is the one it binds. The two URIs each draw their own port.
            var port = ShellTests.FreePort().ToString();
            Host = new SchemeHost(new VxConfigurationParameters
            {
                SchemeURI = "http://127.0.0.1:" + ShellTests.FreePort() + "/",
                CoinRepository = Repository.Url,
                NetworkIPBinding = "127.0.0.1",
                NetworkPort = port,
                NetworkPortals = "cubenet:127.0.0.1:" + port,
                NetworkServiceName = "MIBEVIA",
                NetworkName = "MIBEVIA",
                HostDirectory = Path.Combine(Folder, "host"),
                AccountLabel = "issuer",
            });
            await Host.Start();
        }

        /// <summary>
        /// A wallet's account on a client node of its own, its blocks in the fixture's folder.
        /// </summary>
        public async Task<HostAccount> OpenAccount(string name, VxClientNode client)
        {
            var account = new HostAccount(client.GetSchemeService(), Path.Combine(Folder, name + ".vxb"))
            {
                Credential = _credentials.TryGetValue(name, out var credential) ? credential
                    : _credentials[name] = X509Credential.OpenCertificate(TestCertificates.Create("CN=" + name)),
                Label = "main",
            };
            await account.Open();
            return account;
        }

        public Task DisposeAsync()
        {
            // Teardown runs in reverse order of creation: the host uses the repository's URL, and
            // its directory lies inside the folder deleted last.
            Host.Dispose();
            Repository.Dispose();
            Directory.Delete(Folder, true);
            return Task.CompletedTask;
        }
    }

    public class MibeviaNetworkTests : IClassFixture<MibeviaHostFixture>
    {
        private readonly MibeviaHostFixture _fixture;

        public MibeviaNetworkTests(MibeviaHostFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Answers a request with its body upper-cased, as a service node does: the response is
        /// sent first and goes when its body is flushed.
        /// </summary>
        private class UpperService : AuthenticatedService
        {
            public UpperService(INetworkAdapter adapter) : base(adapter) { }

            protected override bool OnRelayRequestReceived(RelayMessage request)
            {
                var response = RelayMessage.CreateResponse(request);
                Send(response);
                var text = new StreamReader(request.Body).ReadToEnd().ToUpperInvariant();
                response.Body.Write(Encoding.UTF8.GetBytes(text));
                response.Body.Flush();
                return true;
            }
        }

        private class Caller : AuthenticatedClient
        {
            public Caller(INetworkAdapter adapter) : base(adapter) { }

            /// <summary>
            /// Connect does nothing because the adapter is already connected by the test.
            /// </summary>
            public override Task Connect(bool forcelookup = false) => Task.CompletedTask;

            public Task<ServiceLookupResult> Find(string name) => ServiceLookup(new ServiceLookupParameters { ServiceName = name });

            public async Task<string> Call(NetworkAddress service, string text)
                => new StreamReader(await TransactStream(new MemoryStream(Encoding.UTF8.GetBytes(text)), service)).ReadToEnd();
        }

        private static InternetNetworkAdapter Adapter(string endpoint, BindAction action)
        {
            var adapter = new InternetNetworkAdapter();
            adapter.Start();
            adapter.Bind(endpoint, action);
            return adapter;
        }

        [Fact]
        public async Task PortalRelaysBetweenSpokes()
        {
            var endpoint = "127.0.0.1:" + ShellTests.FreePort();
            // The portal must bind the endpoint before the spokes connect to it.
            using var portal = Adapter(endpoint, BindAction.Bind);
            using var one = Adapter(endpoint, BindAction.Connect);
            using var two = Adapter(endpoint, BindAction.Connect);
            // Both spokes must be connected before anything is published or called.
            await one.WaitForConnections(10);
            await two.WaitForConnections(10);

            var service = new UpperService(one);
            new ServicePublisher(service, "upper").Start();
            using var caller = new Caller(two);
            // The publication reaches the portal on its own connection, a moment after the call.
            var endpoints = (await caller.Find("upper")).Endpoints;
            // Polls at most 100 times with 50 ms waits, so about 5 seconds pass before Single
            // fails on an empty list.
            for (int i = 0; i < 100 && !endpoints.Any(); i++)
            {
                await Task.Delay(50);
                endpoints = (await caller.Find("upper")).Endpoints;
            }
            // Single also asserts that "upper" was published exactly once.
            var found = endpoints.Single().ServiceAddress;
            Assert.Equal(service.ServiceAddress, found);
            // An unknown name yields an empty list, not an error.
            Assert.Empty((await caller.Find("nobody")).Endpoints);

            Assert.Equal("HELLO", await caller.Call(found, "hello"));

            // The service goes: its spoke answers the request with an error.
            service.Dispose();
            var error = await Assert.ThrowsAsync<ApplicationException>(() => caller.Call(found, "again"));
            Assert.StartsWith("E5374-06:", error.Message);
        }

        [Fact]
        public async Task HostRegistersItsNodesThatAnswerAClient()
        {
            // Both nodes and the authority are in the scheme's directory; the minter found its
            // group membership certificate in the repository.
            var directory = await new HttpClient().GetStringAsync(_fixture.SchemeURI + "services.xml");
            // Counts occurrences: three tags split the text into four pieces. Three is the two
            // nodes plus the authority.
            Assert.Equal(3, directory.Split("<Certificate ").Length - 1);
            Assert.NotNull(_fixture.Host.Minter.Service.Consensus);

            using var client = await VxClientFactory.CreateClient(new SchemeManager(_fixture.SchemeURI));
            var status = await client.GetBindingStatus();
            Assert.Equal((true, 1, 1), (status.IsAvailable, status.NumberOfMinters, status.NumberOfValidators));
        }

        [Fact]
        public async Task IssuedCoinIsReceivedByAWallet()
        {
            // Each amount is cast to decimal before dividing; long division would turn 5/2 into 2.
            var before = _fixture.Host.Issuer.Balance.Where(a => a.Unit == "CHF").Sum(a => (decimal)a.Numerator / a.Denominator);
            var uri = await _fixture.Host.Transfer("25", "CHF", "gift");
            Assert.StartsWith(_fixture.SchemeURI + "?coin=", uri);
            // The fixture is shared by the class, so the issuer's balance depends on earlier
            // tests. The expected text is derived from the balance read beforehand, formatted to
            // four places: 100 before gives "CHF 75.0000".
            Assert.Contains("CHF " + (before - 25).ToString("0.0000"), _fixture.Host.Balance);

            using var client = await VxClientFactory.CreateClient(new SchemeManager(_fixture.SchemeURI));
            // The first instance is disposed before the same file is opened again.
            using (var wallet = await _fixture.OpenAccount("carol", client))
            {
                var received = await wallet.Receive(TransferDecoder.TryDecodeTransferMessage(Encoding.ASCII.GetBytes(uri)));
                Assert.Equal("gift", received.References.Single().TextContent);
                Assert.Equal("CHF 25.0000", wallet.Balance.ToAmountString());
            }
            // The account reads its blocks back.
            using (var wallet = await _fixture.OpenAccount("carol", client))
            {
                // The single receive leaves the account at sequence 1.
                Assert.Equal(("CHF 25.0000", 1L), (wallet.Balance.ToAmountString(), wallet.Sequence));
            }
        }

        [Fact]
        public async Task NodesRefuseBadSignaturesDoubleSpendsAndOverdrafts()
        {
            using var client = await VxClientFactory.CreateClient(new SchemeManager(_fixture.SchemeURI));
            using var wallet = await _fixture.OpenAccount("dave", client);
            var uri = Encoding.ASCII.GetBytes(await _fixture.Host.Transfer("10", "EUR"));
            await wallet.Receive(TransferDecoder.TryDecodeTransferMessage(uri));

            // The validator: more than the balance, and a block whose account signature does not verify.
            var overdraft = await Assert.ThrowsAnyAsync<Exception>(() => wallet.Transfer(AmountConverter.ParseWithUnit("EUR", "11")));
            Assert.Contains("E2054-17", overdraft.ToString());
            var blocks = wallet.GetBlocks().Select(b => b.Block).ToList();
            var signature = blocks.Last().Signatures.First(s => s.Kind == SignatureKind.Account);
            // Inverting every byte keeps the signature's length, so only its verification fails.
            signature.VerifyData = signature.VerifyData.Select(b => (byte)~b).ToArray();
            var validator = (await client.GetSchemeService().SelectValidators()).Single();
            // The forged blocks go straight to the validator, without passing through the wallet.
            var forged = await Assert.ThrowsAsync<ApplicationException>(() => validator.Validate(new ValidationRequest { Blocks = blocks }));
            Assert.Contains("E5064", forged.ToString());

            // The minter: the coin once received is spent.
            var twice = await Assert.ThrowsAnyAsync<Exception>(() => wallet.Receive(TransferDecoder.TryDecodeTransferMessage(uri)));
            Assert.Contains("E5077-10", twice.ToString());
            // Neither refusal changed the balance.
            Assert.Equal("EUR 10.0000", wallet.Balance.ToAmountString());
        }

        [Fact]
        public async Task MinterLeavesACoinToItsOneReceiver()
        {
            using var client = await VxClientFactory.CreateClient(new SchemeManager(_fixture.SchemeURI));
            using var wallet = await _fixture.OpenAccount("erin", client);
            await wallet.Receive(TransferDecoder.TryDecodeTransferMessage(Encoding.ASCII.GetBytes(await _fixture.Host.Transfer("10", "EUR"))));
            // The manifest is read while a transfer goes on; the coin's secret has 32 bytes.
            var sending = wallet.Transfer(AmountConverter.ParseWithUnit("EUR", "4"));
            Assert.NotNull(wallet.ManifestItems);
            var sent = await sending;
            var coin = CoinComputations.DecodeTransferCoin(sent.Coin);
            Assert.Equal(32, coin.SenderSecret.Length);
            var minter = await client.GetSchemeService().SelectMinter();

            // A consume by an account the minter never registered is refused; the coin stays.
            var next = SecurityConverter.CreateRandomBytes(32);
            // The random selector gives an account the minter never saw.
            var stranger = new SignatureFormatter().WithBlockKey(next).WithAccountSelector(SecurityConverter.CreateRandomBytes(32)).WithSignerCertificate(true)
                .WithTimestamp(DateTime.UtcNow).ComputeSignature(X509Credential.OpenCertificate(TestCertificates.Create("CN=stranger")), SignatureKind.Account);
            var refused = await Assert.ThrowsAnyAsync<Exception>(() => minter.Melt(new MeltRequest
            {
                Next = next,
                MinterToken = coin.MinterToken,
                SenderToken = CoinComputations.GetSenderCoinToken(coin.SenderSecret, sent.BlockIdentifier, sent.Vouchers.ComputeDigestOfAmounts()),
                Signatures = new List<Signature> { stranger },
            }));
            Assert.Contains("E2053-01", refused.ToString());
            using (var frank = await _fixture.OpenAccount("frank", client))
            {
                // Frank's receive consumes the coin.
                await frank.Receive(sent);
            }

            // The transfer's MINT replayed after the coin was received leaves it spent.
            var block = wallet.GetBlocks().Last().Block;
            // Replays the transfer's MINT: every signature except the minter's coin signature,
            // with the block's predecessor and TBS hash as the two keys.
            await minter.Mint(new MintRequest
            {
                Signatures = block.Signatures.Where(s => s.Kind != SignatureKind.MinterCoin).ToList(),
                Last = block.Previous,
                Next = block.GetBlockTBSHash(),
                DigestOfBalance = wallet.Balance.ComputeDigestOfAmounts(),
            });
            using var gina = await _fixture.OpenAccount("gina", client);
            // Receiving the coin again is refused with the same code as a double spend.
            var twice = await Assert.ThrowsAnyAsync<Exception>(() => gina.Receive(sent));
            Assert.Contains("E5077-10", twice.ToString());
        }
    }
}
