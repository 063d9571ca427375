using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Applications.Chat.Data.Wallet;
using Applications.Chat.Services;
using Applications.Chat.Services.Wallet;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Content;
using global::Security.Context;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Each test gets its own temporary workspace folder, and Dispose removes it.
    /// </summary>
    public class WalletTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form (hex, no dashes) keeps tests that run at the same time out of each
        /// other's folders.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "wallet-" + Guid.NewGuid().ToString("N"));

        private readonly DORLERIAWorkspace _ws;

        public WalletTests()
        {
            _ws = new DORLERIAWorkspace(_dir);
        }

        public void Dispose()
        {
            _ws.Dispose();
            // The workspace is disposed first. The delete is recursive because the workspace
            // leaves files under the folder.
            Directory.Delete(_dir, true);
        }

        private async Task MountInventory()
        {
            // The inventory mount needs a security context, so DefaultSecurity has to be set
            // before Mount().
            _ws.DefaultSecurity = new UserContext();
            await _ws.Mount();
        }

        private void WriteFile(string folder, string name, byte[] content)
        {
            var file = ChangeSetFactory.File(name, new AdHocStreamContent(new MemoryStream(content), true));
            _ws.Write(ChangeSetFactory.CreateChangeSet().WithElement(file).PrependPath(PathBuilder.Parse(folder)));
        }

        [Fact]
        public async Task WalletStatusFollowsTheInstallOfTheAccountsFolder()
        {
            // Install is refused while the inventory is not mounted, and the message starts with
            // its error code.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => WalletFactory.Install(_ws));
            Assert.StartsWith("E4589-05", refused.Message);

            await MountInventory();
            // The accounts folder does not exist until Install creates it.
            await Assert.ThrowsAsync<FileNotFoundException>(() => _ws.ManifestCache.GetEntry(WalletFactory.AccountsPath));

            await WalletFactory.Install(_ws);
            // A second Install must not fail.
            await WalletFactory.Install(_ws);

            var entry = await _ws.ManifestCache.GetEntry(WalletFactory.AccountsPath);
            // The accounts folder lives under the inventory root "@".
            Assert.Equal(new[] { "@", "accounts" }, entry.Path);
            // The workspace keeps a single wallet manager and returns it on every call.
            Assert.Same(WalletFactory.GetWalletManager(_ws), WalletFactory.GetWalletManager(_ws));
        }

        [Fact]
        public async Task WalletReadsTheParametersOfItsAccountFilesAndListsNoAccountItCannotOpen()
        {
            await MountInventory();
            await WalletFactory.Install(_ws);
            using (var ms = new MemoryStream())
            {
                new AccountXmlDocument(ms).WriteParameters(new WalletAccountParameters { Label = "main", Owner = "nobody/KEY", Scheme = "testscheme.local", Unit = "CHF" });
                WriteFile("/@/accounts", "a.adf", ms.ToArray());
            }
            // An .adf file whose root element belongs to another namespace is still listed, but
            // with null Parameters.
            WriteFile("/@/accounts", "b.adf", Encoding.UTF8.GetBytes("<Other xmlns='urn:other'/>"));
            // A file without the .adf extension is not listed at all.
            WriteFile("/@/accounts", "c.txt", Encoding.UTF8.GetBytes("not an account"));

            // Sorted here because the test does not rely on the order in which the store lists
            // files.
            var files = (await new WalletStore(_ws, null).ReadAccountFiles()).OrderBy(f => f.FilePath).ToArray();

            Assert.Equal(new[] { "/@/accounts/a.adf", "/@/accounts/b.adf" }, files.Select(f => f.FilePath));
            var p = files[0].Parameters;
            Assert.Equal(("main", "nobody/KEY", "testscheme.local", "CHF"), (p.Label, p.Owner, p.Scheme, p.Unit));
            Assert.Null(files[1].Parameters);

            var manager = WalletFactory.GetWalletManager(_ws);
            await manager.Initialize();
            // Neither file gives an account the manager can open, so the info list is empty.
            Assert.Empty((await manager.GetAccountInfos()).Infos);
            manager.Dispose();
        }

        [Fact]
        public void ACoinStatusReadsBackItsTimestamp()
        {
            // DateTime equality compares ticks only. This checks the instant that comes back, not
            // the Kind.
            var written = new WalletCoinStatus { Coin = "100000", Disposition = TransferDisposition.Consumed, Timestamp = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc) };
            var read = (WalletCoinStatus)WalletXmlSerializer.Deserialize(WalletXmlSerializer.Serialize(written));
            Assert.Equal((written.Coin, written.Disposition, written.Timestamp), (read.Coin, read.Disposition, read.Timestamp));
        }

        /// <summary>
        /// Stub security context for "alice/KEY". The same certificate is returned whatever withkey
        /// asks for.
        /// </summary>
        private class UserContext : ISecurityContext
        {
            private readonly X509Certificate2 _certificate = TestCertificates.Create("CN=alice");

            public string UserName => "alice/KEY";
            public string CommonName => "alice";
            public string KeyIdentifier => "KEY";
            public bool HasPrivateKey => true;
            public bool IsExportable => false;
            public X509Certificate2 GetX509Certificate2(bool withkey = false) => _certificate;
            public byte[] GetEncodedCertificate() => _certificate.RawData;
            public X509Certificate2Collection GetX509CertificateCollection() => new X509Certificate2Collection(_certificate);
            public string GetCertHashString() => _certificate.Thumbprint;
            public IEnumerable<string> GetRepositoryURIs() => new string[0];
        }
    }
}
