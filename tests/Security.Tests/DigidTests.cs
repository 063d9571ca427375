using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Applications.Chat.Services.DIGID;
using CubeRepository;
using Digid;
using Newtonsoft.Json.Linq;
using Security.OAuth;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The DIGID sign-in and the digid-* actions of the Chat server, against the DIGID and the
    /// repository stand-ins started in this process.
    /// </summary>
    public class DigidTests : IDisposable
    {
        private readonly ChatProgram _program = new ChatProgram();

        private readonly DigidStandIn _digid;

        /// <summary>
        /// The repository listens on a free port of its own; its URL is passed to the certreq and
        /// voucher actions.
        /// </summary>
        private readonly CubeRepositoryServer _repository = new CubeRepositoryServer("http://127.0.0.1:" + ShellTests.FreePort() + "/", "Local", null).Start();

        /// <summary>
        /// Redirects are not followed, so the 303 answers and their Location headers can be
        /// checked.
        /// </summary>
        private readonly HttpClient _client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        public DigidTests()
        {
            // The DIGID service keeps its files under the program directory; the domains folder
            // there is written to below.
            _digid = new DigidStandIn().Start("127.0.0.1", ShellTests.FreePort(), Path.Combine(_program.Dir, "digid"));
        }

        public void Dispose()
        {
            // Both services are disposed after each test, since xUnit builds the class anew per
            // test.
            _digid.Dispose();
            _repository.Dispose();
        }

        /// <summary>
        /// The sign-in of the user at the stand-in: where it redirects to, the Chat server's
        /// /__token with the code.
        /// </summary>
        private async Task<Uri> SignIn(string user)
        {
            // The redirect_uri points the code back to the program's /__token.
            HttpResponseMessage auth = await _client.GetAsync(_digid.BaseUri + "auth?user=" + user + "&redirect_uri=" + Uri.EscapeDataString(_program.Location + "__token"));
            Assert.Equal(HttpStatusCode.SeeOther, auth.StatusCode);
            return auth.Headers.Location;
        }

        private async Task<JToken> Status(string action, object command = null, string type = "DigidStatusResult")
        {
            // Action is added to the command's fields; a null command sends Action alone.
            JObject body = command == null ? new JObject() : JObject.FromObject(command);
            body["Action"] = action;
            return ChatProgram.Item(await _program.Post("ChatStatusCommand", body), type);
        }

        [Fact]
        public async Task SignInThenTheDigidActionsKeepTheCredentialAtTheStandIn()
        {
            await using (await _program.StartProcess())
            {
                Assert.Equal(3, (await Status("auth-service-listing", null, "AuthenticationProviderListing"))["Providers"].Count());
                // Starting the program leaves a device.pfx in its security folder.
                Assert.True(File.Exists(Path.Combine(_program.Dir, "security", "device.pfx")));

                Uri token = await SignIn("alice");
                HttpResponseMessage accepted = await _client.GetAsync(token);
                Assert.Equal(HttpStatusCode.SeeOther, accepted.StatusCode);
                Assert.Equal("/?flow=digid&UserName=alice&ServiceURI=" + Uri.EscapeDataString(_digid.BaseUri + "hs/scm4653"), accepted.Headers.Location.OriginalString);
                // A code works once; using it again is refused with E5368-05.
                HttpResponseMessage again = await _client.GetAsync(token);
                Assert.Equal(HttpStatusCode.InternalServerError, again.StatusCode);
                Assert.Contains("E5368-05", await again.Content.ReadAsStringAsync());
                // Disposition goes 3 after sign-in, 1 after certreq, 2 after logout or a wrong
                // password, and 1 again with the right password.
                Assert.Equal(3, (int)(await Status("digid-status", new { UserName = "alice" }))["Disposition"]);

                JToken certreq = await Status("digid-certreq", new { UserName = "alice", Password = "pw1", Repository = _repository.Url });
                Assert.Equal((1, 1), ((int)certreq["Disposition"], (int)certreq["CredentialSource"]));
                Assert.Equal(new[] { "CN=alice", "CN=DIGID stand-in authority" }, certreq["Certificates"]["Certificates"].Select(c => (string)c["SubjectName"]));
                Assert.True(File.Exists(Path.Combine(_program.Dir, "security", "PFX", "alice.pfx")));
                Assert.StartsWith("alice/", (string)(await Status("digid-login", new { UserName = "alice" }, "SessionStatusResult"))["ActiveUPN"]);

                Assert.Null((await Status("session-logout", null, "SessionStatusResult"))["ActiveUPN"]);
                Assert.Equal(2, (int)(await Status("digid-status", new { UserName = "alice" }))["Disposition"]);
                Assert.Equal(2, (int)(await Status("digid-open", new { UserName = "alice", Password = "wrong" }))["Disposition"]);
                Assert.Equal(1, (int)(await Status("digid-open", new { UserName = "alice", Password = "pw1" }))["Disposition"]);

                JToken options = await Status("digid-rc-gen", new { UserName = "alice" });
                // The recovery code has 20 characters.
                Assert.Equal(20, ((string)options["RecoveryCode"]).Length);
                Assert.Equal("http://127.0.0.1:8090/", (string)options["RepositoryURIs"]["Locations"].Single());
                string voucher = (string)(await Status("digid-voucher-promo", new { UserName = "alice", Repository = _repository.Url }))["VoucherCode"];
                Assert.Equal(20, voucher.Length);
                // Asking for the promotional voucher again gives the same code, not a new one.
                Assert.Equal(voucher, (string)(await Status("digid-voucher-promo", new { UserName = "alice", Repository = _repository.Url }))["VoucherCode"]);

                await _client.GetAsync(await SignIn("carol"));
                await Status("digid-status", new { UserName = "carol" });
                // With UseKeyStore the certificate goes into the user's personal store; the hash
                // is its thumbprint, used for the removal in finally.
                string hash = (string)(await Status("digid-certreq", new { UserName = "carol", Password = "pw3", UseKeyStore = true }))["Certificates"]["Certificates"][0]["CertificateHash"];
                using X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                try
                {
                    Assert.Contains(hash, (await Status("key-store-listing", null, "CertificateList"))["Certificates"].Select(c => (string)c["CertificateHash"]));
                    Assert.StartsWith("carol/", (string)(await Status("key-store-open", new { ContainerName = hash }, "CertificateStatus"))["UserName"]);
                    Assert.StartsWith("carol/", (string)(await Status("session-status", null, "SessionStatusResult"))["ActiveUPN"]);
                }
                finally
                {
                    // The certificate is removed even when an assertion fails, so the user's store
                    // keeps nothing from the test.
                    store.Open(OpenFlags.ReadWrite);
                    store.RemoveRange(store.Certificates.Find(X509FindType.FindByThumbprint, hash, false));
                }
            }
        }

        [Fact]
        public async Task ExpiredCodesForeignNamesAndChainsEndingElsewhereAreRefused()
        {
            await _program.Run(async () =>
            {
                // A zero lifetime expires the code at once; 5 minutes lets the next sign-in pass.
                _digid.CodeLifetime = TimeSpan.Zero;
                HttpResponseMessage expired = await _client.GetAsync(await SignIn("dave"));
                Assert.Contains("E5368-05", await expired.Content.ReadAsStringAsync());
                _digid.CodeLifetime = TimeSpan.FromMinutes(5);
                Assert.Equal(HttpStatusCode.SeeOther, (await _client.GetAsync(await SignIn("dave"))).StatusCode);

                // Another domain's manifest is its own, not the user's domain manifest fetched before.
                File.WriteAllText(Path.Combine(_program.Dir, "digid", "domains", "other.xml"), "<manifest xmlns=\"urn:dorleria:manifest:1\" kind=\"RootManifest\"><repository uri=\"http://127.0.0.1:8091/\"/></manifest>");
                DigidClientManager manager = DigidClientManager.GetEntry("dave", null, false);
                Assert.Equal("http://127.0.0.1:8090/", (await manager.GetDomainManifest()).Repositories.Single());
                Assert.Equal("http://127.0.0.1:8091/", (await manager.GetDomainManifest("other")).Repositories.Single());

                string ca = _digid.BaseUri + "hs/ca4671";
                AccessToken token = await AccessTokenManager.AcquireTokenAsync(new TokenRequest { UserName = "dave", URI = ca });
                // The token was obtained for dave, so a request for erin is refused with 403.
                DigidCertificateRequest foreign = new DigidCertificateRequest { PrivateKey = RSA.Create(2048), UserName = "erin", AccessToken = token.access_token, AuthorityLocation = ca };
                Assert.Equal(HttpStatusCode.Forbidden, (await Assert.ThrowsAsync<HttpRequestException>(foreign.Execute)).StatusCode);

                // The frank certificate is issued by "CN=other authority", while the chain sent
                // with it ends at the DIGID authority's own certificate.
                CertificateRequest leaf = new CertificateRequest("CN=frank", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                string pem = leaf.Create(new X500DistinguishedName("CN=other authority"), X509SignatureGenerator.CreateForRSA(RSA.Create(2048), RSASignaturePadding.Pkcs1), DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1), new byte[] { 1 }).ExportCertificatePem() + "\n" + TestCertificates.Create("CN=DIGID stand-in authority").ExportCertificatePem();
                using HttpListener authority = new HttpListener();
                // This listener plays the authority and answers one request with that PEM chain.
                authority.Prefixes.Add("http://127.0.0.1:" + ShellTests.FreePort() + "/");
                authority.Start();
                _ = authority.GetContextAsync().ContinueWith(t => { t.Result.Response.OutputStream.Write(Encoding.ASCII.GetBytes(pem)); t.Result.Response.Close(); });
                DigidCertificateRequest elsewhere = new DigidCertificateRequest { PrivateKey = RSA.Create(2048), UserName = "frank", AccessToken = "t", AuthorityLocation = authority.Prefixes.Single() };
                // A chain whose leaf was not issued by the DIGID authority is refused with
                // E5363-01.
                Assert.StartsWith("E5363-01:", (await Assert.ThrowsAsync<CryptographicException>(elsewhere.Execute)).Message);
            });
        }
    }
}
