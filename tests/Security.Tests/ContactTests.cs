using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Contacts under the program's own user names, <c>&lt;common name&gt;/&lt;key identifier&gt;</c>:
    /// alice logged in with her inventory mounted, bob's contact added from his own program.
    /// </summary>
    public class ContactTests
    {
        private readonly ChatProgram _alice = new ChatProgram();

        /// <summary>
        /// Creates the user, logs in and mounts the inventory; gives the user name.
        /// </summary>
        private static async Task<string> Login(ChatProgram program, string name)
        {
            JObject created = await program.Post("ChatStatusCommand", new { Action = "pfx-create", UserName = name, Password = "pw" });
            await program.Post("ChatStatusCommand", new { Action = "session-login", UserName = name, Repository = "http://127.0.0.1:1/" });
            JObject mounted = await program.Post("ChatStatusCommand", new { Action = "inventory-mount" });
            string upn = (string)ChatProgram.Item(created, "SecurityStatusResult")["UserName"];
            Assert.Equal("@/contacts/" + upn, (string)ChatProgram.Item(mounted, "SessionStatusResult")["ContactURI"]);
            return upn;
        }

        private static IEnumerable<string> Names(JObject result)
        {
            return ChatProgram.Item(result, "ContactCollection")["Records"].Select(r => (string)r["UPN"]);
        }

        [Fact]
        public async Task ContactAddedFromAnotherProgramIsListedAndReadIntoTheDashboard()
        {
            ChatProgram bob = new ChatProgram();
            string bobName;
            string manifest;
            string certificate;
            // bob's program runs as its own process and is ended before alice's program starts;
            // only his manifest and certificate are kept.
            await using (await bob.StartProcess())
            {
                bobName = await Login(bob, "bob");
                HttpClient client = new HttpClient();
                manifest = await client.GetStringAsync(bob.Location + "@/contacts/" + bobName + "/manifest.xml");
                byte[] der = await client.GetByteArrayAsync(bob.Location + "@/contacts/" + bobName + "/certificate.cer");
                // The certificate is fetched as DER and written back as PEM text, since Content is
                // a string.
                certificate = PemEncoding.WriteString("CERTIFICATE", der);
            }
            await _alice.Run(async () =>
            {
                string aliceName = await Login(_alice, "alice");
                await _alice.Post("ChatWriteCommand", new { LogicalPath = "@/incoming/bob/manifest.xml", Content = manifest });
                await _alice.Post("ChatWriteCommand", new { LogicalPath = "@/incoming/bob/certificate.cer", Content = certificate });
                // contact-add reads the incoming folder and answers with bob's full user name.
                JObject added = await _alice.Post("ChatWriteCommand", new { Action = "contact-add", LogicalPath = "@/contacts", Argument = "@/incoming/bob" });
                Assert.Equal(bobName, (string)ChatProgram.Item(added, "ChatWriteResult")["NameInserted"]);

                // The listings answer the same with the contacts path and without any path.
                foreach (string path in new[] { "@/contacts", null })
                {
                    // alice is listed first, then bob; only alice has her own identity.
                    Assert.Equal(new[] { aliceName, bobName }, Names(await _alice.Post("ChatReadCommand", new { LogicalPath = path, Action = "contact-listing" })));
                    Assert.Equal(new[] { aliceName }, Names(await _alice.Post("ChatReadCommand", new { LogicalPath = path, Action = "identity-listing" })));
                }

                await _alice.Post("ChatReadCommand", new { LogicalPath = "@/contacts/" + bobName, Action = "contact" });
                JObject buckets = await _alice.Post("ChatReadCommand", new { Action = "bucket-listing" });
                JToken bucket = ChatProgram.Item(buckets, "WorkspaceBucketCollection")["Items"].Single();
                Assert.EndsWith(".ContactBucket", (string)bucket["$type"]);
                Assert.Equal("/@/contacts/" + bobName, (string)bucket["URI"]);
            });
        }

        [Fact]
        public async Task ContactIsFoundByItsUserNameOrItsCommonNameAlone()
        {
            await _alice.Run(async () =>
            {
                string aliceName = await Login(_alice, "alice");
                // A contact is found by its full user name and by its common name alone.
                foreach (string name in new[] { aliceName, "alice" })
                {
                    foreach (string action in new[] { "contact-record", "contact-lookup" })
                    {
                        JToken record = ChatProgram.Item(await _alice.Post("ChatManifestCommand", new { Action = action, LogicalPath = name }), "ContactRecord");
                        Assert.Equal(aliceName, (string)record["UPN"]);
                        Assert.True((bool)record["IsInContacts"]);
                    }
                    JObject export = await _alice.Post("ChatManifestCommand", new { Action = "contact-export", LogicalPath = name });
                    // The user name contains a slash, so it is escaped inside the site URI.
                    Assert.StartsWith("cfs:c5117-03?u=" + Uri.EscapeDataString(aliceName), (string)ChatProgram.Item(export, "UriInfoResult")["SiteURI"]);
                }

                // An unknown name gives a record marked not in contacts and without a key
                // identifier, not a failure.
                JToken nobody = ChatProgram.Item(await _alice.Post("ChatManifestCommand", new { Action = "contact-record", LogicalPath = "nobody" }), "ContactRecord");
                Assert.Equal("nobody", (string)nobody["UPN"]);
                Assert.False((bool)nobody["IsInContacts"]);
                Assert.Null(nobody["KeyIdentifier"]);

                // A part after the slash that is not a key identifier fails with E4531-22.
                JObject malformed = await _alice.Post("ChatManifestCommand", new { Action = "contact-record", LogicalPath = "alice/not a key" }, failed: true);
                Assert.StartsWith("E4531-22:", (string)ChatProgram.Item(malformed, "ChatErrorInfo")["Message"]);
            });
        }
    }
}
