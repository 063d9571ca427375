using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Common;
using CUBE4265.Converters;
using CUBE4265.Data;
using CUBE4265.Security;
using DORLERIA;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Repositories;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    public class RepositoryTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "repo-" + Guid.NewGuid().ToString("N"));

        private readonly string _cache = RepositoryManager.Instance.LocalCacheDirectory;

        public void Dispose()
        {
            RepositoryManager.Instance.LocalCacheDirectory = _cache;
            if (Directory.Exists(_dir))
            {
                Directory.Delete(_dir, true);
            }
        }

        /// <summary>
        /// Answers each POST with the reply the function gives for its path and JSON body.
        /// </summary>
        private static HttpListener Serve(int port, Func<string, JObject, (int status, object reply)> answer)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    JObject body = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                    (int status, object reply) = answer(context.Request.Url.AbsolutePath, body);
                    byte[] data = Encoding.UTF8.GetBytes(JObject.FromObject(reply).ToString());
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        [Fact]
        public void RepositoryControlAndListingTypedAtTheShellReachTheRepository()
        {
            int port = ShellTests.FreePort();
            int closed = ShellTests.FreePort();
            List<JObject> asked = new List<JObject>();
            using HttpListener repository = Serve(port, (path, body) =>
            {
                lock (asked)
                {
                    asked.Add(body);
                }
                if (path == "/status")
                {
                    return (200, new { DisplayName = "Local", GeneralAccess = "Read" });
                }
                VoucherControl control = Encoding.UTF8.GetString(Convert.FromBase64String((string)body["Content"])) is string json
                    ? JObject.Parse(json).ToObject<VoucherControl>() : null;
                return control.VoucherCode == "V1"
                    ? (200, new { Content = Encoding.UTF8.GetBytes("{\"ErrorMessage\":\"voucher unpaid\"}") })
                    : (400, new { Error = "voucher code required" });
            });

            (int rc, string output) = ShellTests.RunMain(
                "RepositoryControl Repository=http://127.0.0.1:" + port + " Action=voucher-inquiry VoucherCode=V1 CapacityRequested=1048576\n"
                + "RepositoryControl Repository=http://127.0.0.1:" + port + " Action=voucher-push\n"
                + "RepositoryControl Repository=http://127.0.0.1:" + port + " Action=voucher-push VoucherCode=V1 QuotaRequested=many\n"
                + "RepositoryListing Repositories=http://127.0.0.1:" + port + "/ Repositories=http://127.0.0.1:" + closed + "/\nexit\n",
                "ContainerLocation=" + _dir, "LocalCacheDirectory=" + _dir + "/cache");

            Assert.Equal(0, rc);
            Assert.Equal(Path.GetFullPath(_dir + "/cache"), RepositoryManager.Instance.LocalCacheDirectory);
            Assert.DoesNotContain("W5305-07", output);
            Assert.Contains("\"ErrorMessage\": \"voucher unpaid\"", output);
            Assert.Contains("E5311-02: repository 'http://127.0.0.1:" + port + "/' manifest failed (400): voucher code required", output);
            Assert.Contains("E5313-02: QuotaRequested 'many' is not a whole number.", output);
            Assert.Contains("http://127.0.0.1:" + port + "/ 'Local' Read", output);
            Assert.Contains("http://127.0.0.1:" + closed + "/ unreachable:", output);
            JObject inquiry = asked.First();
            Assert.Equal(("voucher-inquiry", "cube/voucher-control"), ((string)inquiry["Action"], (string)inquiry["ContentType"]));
            Assert.Equal(1048576L, (long)JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String((string)inquiry["Content"])))["CapacityRequested"]);
        }

        [Fact]
        public void AttachmentSignaturesCoverAnchorContentSignerAndTime()
        {
            X509Certificate2 certificate = TestCertificates.Create("CN=alice");
            SignerReference alice = new SignerReference { UserName = "alice/K1", KeyIdentifier = "K1" };
            AttachParameters attachment = new AttachParameters { ContentType = "mibevia/coin", ContentKey = new byte[] { 1, 2, 3 } };
            byte[] anchor = "anchor".ToSHA256();
            DateTime time = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
            AttachmentSignature signature = new AttachmentSignatureFormatter(new X509AttachmentSigner(certificate)).ComputeSignature(alice, new AttachmentToBeSigned(anchor, attachment), time);
            Assert.Equal(("alice/K1", "K1", time), (signature.UserName, signature.KeyIdentifier, signature.Timestamp));

            // The public key alone verifies what the repository gives back.
            AttachmentSignatureFormatter verifier = new AttachmentSignatureFormatter(new X509AttachmentSigner(X509CertificateLoader.LoadCertificate(certificate.RawData)));
            AttachResult stored = new AttachResult { ContentType = "mibevia/coin", ContentKey = new byte[] { 1, 2, 3 } };
            Assert.True(verifier.VerifySignature(new AttachmentToBeSigned(anchor, stored), signature));
            Assert.False(verifier.VerifySignature(new AttachmentToBeSigned("other".ToSHA256(), stored), signature));
            stored.ContentKey = new byte[] { 1, 2, 4 };
            Assert.False(verifier.VerifySignature(new AttachmentToBeSigned(anchor, stored), signature));
            stored.ContentKey = new byte[] { 1, 2, 3 };
            signature.Timestamp = time.AddSeconds(1);
            Assert.False(verifier.VerifySignature(new AttachmentToBeSigned(anchor, stored), signature));

            Assert.Contains("E5311-01:", Assert.ThrowsAny<Exception>(() => new X509AttachmentSigner(X509CertificateLoader.LoadCertificate(certificate.RawData)).Sign(new byte[1])).Message);
        }

        [Fact]
        public void RepositoryLocatorsCollectionURIsAndCapacityFollowTheirRules()
        {
            RepositoryManager manager = RepositoryManager.Instance;
            Assert.Null(manager.GetRepositoryLocator(" "));
            Assert.Contains("E5312-01:", Assert.Throws<ArgumentException>(() => manager.GetRepositoryLocator("repo/relative")).Message);
            IRepositoryLocator locator = RepositoryManager.Lookup("HTTP://Example.ORG:8090");
            Assert.Same(locator, manager.GetRepositoryLocator("http://example.org:8090/"));
            Assert.Equal("http://example.org:8090/", locator.Location);
            Assert.Contains(locator, manager.Locators);
            Assert.IsType<RepositoryAccessContext>(locator.GetRepositoryService<IRepositoryStatusInquiry>(null));
            Assert.Contains("E5312-02:", Assert.Throws<NotSupportedException>(() => (object)locator.GetRepositoryService<IDisposable>(null)).Message);

            // The same people in any order, once each, share one conversation; a discriminator
            // or another kind makes another.
            string uri = PublicationOperations.CreateCollectionURI(ManifestKind.ChatConversation, new[] { "bob", "alice", "bob" });
            Assert.Matches("^cfs:collection:[A-Z2-7]{32}$", uri);
            Assert.Equal(uri, PublicationOperations.BuildConversationURI(null, new[] { "alice", "bob" }));
            Assert.NotEqual(uri, PublicationOperations.BuildConversationURI("topic", new[] { "alice", "bob" }));
            Assert.NotEqual(uri, PublicationOperations.CreateCollectionURI(ManifestKind.SharedFolder, new[] { "alice", "bob" }));
            Assert.NotEqual(PublicationOperations.CreateCollectionURI(), PublicationOperations.CreateCollectionURI());
            Assert.Equal("/conversations/" + uri.Substring(15), PublicationOperations.BuildConversationMountPath(uri, ManifestKind.ChatConversation));
            Assert.Matches("^[a-z2-7]{16}$", PublicationOperations.CreateRandomFileName());

            Assert.Equal(new[] { "0 B", "1023 B", "1.0 KB", "1.0 MB", "1.5 GB", "-2.0 KB", "1024.0 TB" },
                new[] { 0L, 1023, 1024, 1 << 20, 3L << 29, -2048, 1L << 50 }.Select(CapacityConverter.FormatCapacity));
            Assert.Equal("1,234,567", CapacityConverter.FormatQuota(1234567));
        }
    }
}
