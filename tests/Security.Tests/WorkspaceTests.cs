using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Applications.Chat.Data;
using Applications.Chat.Manifest;
using Applications.Chat.Services;
using Common;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Collections.Data;
using DORLERIA.Content;
using DORLERIA.Dashboard;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Model;
using DORLERIA.Namespaces;
using DORLERIA.Notifications;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Web.DAV;
using global::Security.Context;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Each test uses its own workspace folder, with collection "cfs:collection:A" mounted at
    /// /private/a.
    /// </summary>
    public class WorkspaceTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ws-" + Guid.NewGuid().ToString("N"));

        private readonly DORLERIAWorkspace _ws;

        public WorkspaceTests()
        {
            _ws = new DORLERIAWorkspace(_dir);
            // The third argument keeps the mount over a restart. The fourth creates the collection
            // if it is missing; MountTable... shows that without it a missing collection is
            // refused.
            _ws.Mount("cfs:collection:A", "/private/a", true, true, null);
        }

        public void Dispose()
        {
            _ws.Dispose();
            Directory.Delete(_dir, true);
        }

        internal static Change TextFile(string name, string text)
        {
            return ChangeSetFactory.File(name, new AdHocStreamContent(new MemoryStream(Encoding.UTF8.GetBytes(text)), true));
        }

        private void WriteText(string path, string text)
        {
            string[] names = PathBuilder.Parse(path).ToArray();
            // The last name is the file. The names before it become the folders above it.
            _ws.Write(ChangeSetFactory.CreateChangeSet().WithElement(TextFile(names.Last(), text)).PrependPath(names.Take(names.Length - 1)));
        }

        private string ReadText(string path)
        {
            using (StreamReader reader = new StreamReader(_ws.OpenRead(PathBuilder.Parse(path))))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void WriteRaisesCollectionChangedWithTheRootedPath()
        {
            List<NamespaceEventArgs> events = new List<NamespaceEventArgs>();
            _ws.CollectionChanged += (sender, e) => events.Add(e);

            WriteText("/private/a/notes/a.txt", "hello");

            NamespaceEventArgs write = Assert.Single(events);
            Assert.Equal("write", write.Code);
            List<string> paths = new List<string>();
            // Returning true from every call keeps all changes. Paths are visited from the root
            // down.
            write.ChangeSet.Filter(f => { paths.Add(f.Path.ToRootedPath()); return true; });
            // One write event covers every folder on the way down, as well as the file.
            Assert.Equal(new[] { "/private", "/private/a", "/private/a/notes", "/private/a/notes/a.txt" }, paths);
            Assert.Equal("hello", ReadText("/private/a/notes/a.txt"));

            // Outside collections the folders are read-only; deletes and unmounts name the folder
            // that held the item.
            Assert.StartsWith("E5323-06:", Assert.Throws<UnauthorizedAccessException>(() => WriteText("/private/b.txt", "x")).Message);
            // /private lies above the mount, so it cannot be deleted.
            Assert.StartsWith("E5323-06:", Assert.Throws<UnauthorizedAccessException>(() => _ws.Delete(new[] { "private" })).Message);
            _ws.Delete(new[] { "private", "a", "notes", "a.txt" });
            // The delete event names the folder that held the file, not the file.
            Assert.Equal(("delete", "/private/a/notes"), (events[1].Code, events[1].Path.ToRootedPath()));
            Assert.False(_ws.Exists(new[] { "private", "a", "notes", "a.txt" }));
            // Deleting a mount point unmounts it. The event names the folder above it.
            _ws.Delete(new[] { "private", "a" });
            Assert.Equal(("unmount", "/private"), (events[2].Code, events[2].Path.ToRootedPath()));
        }

        [Fact]
        public async Task MountTableKeepsPersistentMountsOverARestartAndTheFilesOverAnUnmount()
        {
            WriteText("/private/a/x.txt", "kept");
            // A mount made without the persistent flag is gone after a restart.
            _ws.Mount("cfs:collection:T", "/tmp/t", false, true, null);
            // A mount inside another mount is refused.
            Assert.StartsWith("E5323-11:", Assert.Throws<InvalidOperationException>(() => _ws.Mount("cfs:collection:B", "/private/a/b", true, true, null)).Message);
            // A collection URI that is already mounted cannot be mounted at a second path.
            Assert.StartsWith("E5323-10:", Assert.Throws<InvalidOperationException>(() => _ws.Mount("cfs:collection:A", "/private/c", true, true, null)).Message);
            // Without create, a collection that does not exist is refused.
            Assert.StartsWith("E5323-12:", Assert.Throws<FileNotFoundException>(() => _ws.Mount("cfs:collection:C", "/private/c", true, false, null)).Message);
            // The first argument must parse as a URI.
            Assert.StartsWith("E5323-01:", Assert.Throws<ArgumentException>(() => _ws.Mount("no uri", "/private/c", true, true, null)).Message);

            // A second workspace on the same folder reads back only the persistent mounts.
            using (DORLERIAWorkspace again = new DORLERIAWorkspace(_dir))
            {
                Assert.Equal("/private/a", again.OpenCollectionURI("cfs:collection:A").FileName);
                Assert.Null(again.OpenCollectionURI("cfs:collection:T"));
                // The unmount is stored. The record stays in the table, marked NotMounted.
                again.Unmount(new[] { "private", "a" });
            }
            using (DORLERIAWorkspace third = new DORLERIAWorkspace(_dir))
            {
                MountTableRecord record = Assert.Single(await third.TryGetService<IMountManager>().ReadMountRecords(null));
                Assert.Equal(MountState.NotMounted, record.MountState);
                // Once unmounted, the old path no longer reaches the collection.
                Assert.Null(third.OpenCollection(new[] { "private", "a", "x.txt" }));
                // Mounting the existing collection elsewhere without create brings back its files.
                third.Mount("cfs:collection:A", "/shared/a", true, false, null);
                Assert.Equal("kept", new StreamReader(third.OpenRead(new[] { "shared", "a", "x.txt" })).ReadToEnd());
            }
        }

        [Fact]
        public async Task ManifestWrittenByTheGeneratorReadsBackThroughTheCache()
        {
            ChangeSet cset = ChangeSetFactory.CreateChangeSet();
            new ManifestGenerator()
                .WithTemplate("ChatConversation")
                .WithProperties(new TeamProperties
                {
                    DisplayName = "Team",
                    Keywords = "news, team",
                    AccessControl = new AccessControlCollection { Entries = new List<AccessControlEntry> { new AccessControlEntry { UserName = "bob", Permission = "write" } } }
                })
                .WithPublication(new PublicationResult { PublicationIdentifier = "urn:x", ContentKey = new byte[] { 1, 2 } })
                .WriteTo(cset);
            // The manifest is written into the mounted collection's folder.
            _ws.Write(cset.PrependPath(new[] { "private", "a" }));
            IMountManager mounts = _ws.TryGetService<IMountManager>();

            IManifestEntry entry = await _ws.ManifestCache.GetEntry(new[] { "private", "a" });
            IPublicationManifest manifest = entry.Manifest;
            Assert.Equal((ManifestKind.ChatConversation, "ChatConversation", "Team"), (manifest.Template, manifest.ManifestKindText, manifest.DisplayName));
            // Keywords are split at commas, and surrounding spaces are dropped.
            Assert.Equal(new[] { "news", "team" }, manifest.KeywordTexts);
            PublicationACEntry permission = Assert.Single(manifest.AccessControl.Entries);
            Assert.Equal(("bob", PublicationPermission.write), (permission.UPN, permission.Permission));
            PublicationResult publication = Assert.Single(manifest.Publications);
            Assert.Equal("urn:x", publication.PublicationIdentifier);
            Assert.Equal(new byte[] { 1, 2 }, publication.ContentKey);
            Assert.Equal(ManifestKind.Unknown, manifest.CollectionTemplate);
            // The mount record takes its DisplayName from the manifest.
            Assert.Equal("Team", Assert.Single(await mounts.ReadMountRecords(new MountTableQuery { CollectionURI = "cfs:collection:A" })).DisplayName);

            // A manifest written again is read again.
            WriteText("/private/a/manifest.xml", "<manifest xmlns=\"urn:dorleria:manifest:1\" kind=\"Nope\"/>");
            // The cache returns the rewritten manifest, not the one it held before. An unknown
            // kind reads as Unknown.
            Assert.Equal(ManifestKind.Unknown, (await _ws.ManifestCache.GetEntry(new[] { "private", "a" })).Manifest.Template);

            await Assert.ThrowsAsync<FileNotFoundException>(() => _ws.ManifestCache.GetEntry(new[] { "private", "a", "missing" }));
            // An unknown template name is refused when the manifest is written.
            Assert.StartsWith("E5324-01:", Assert.Throws<ArgumentException>(() => new ManifestGenerator().WithTemplate("Nope").WithProperties(new TeamProperties()).WriteTo(cset)).Message);
        }

        /// <summary>
        /// The generator takes these values from public fields.
        /// </summary>
        public class TeamProperties
        {
            public string DisplayName;
            public string Keywords;
            public AccessControlCollection AccessControl;
        }

        [Fact]
        public void DAVObjectsDescribeFilesFoldersAndMissingPaths()
        {
            WriteText("/private/a/notes/body.html", "<p>hi</p>");
            DAVWebCMB dav = new DAVWebCMB(_ws, null);

            IAONDAVObject file = (IAONDAVObject)dav.GetSingle(new[] { "private", "a", "notes", "body.html" }, false);
            Assert.Equal((true, false, false, "text/html", "cfs:collection:A"), (file.IsExisting, file.IsCollection, file.IsReadOnly, file.ContentType, file.CollectionURI));
            Assert.Equal(new[] { "notes", "body.html" }, file.RelativePath);
            // The projector takes paths relative to the collection root.
            Assert.NotNull(file.Projector.Stats("notes/body.html"));

            IAONDAVObject folder = (IAONDAVObject)dav.GetSingle(new[] { "private", "a", "notes" }, false);
            // Folders have no content type.
            Assert.Equal((true, true, false, null), (folder.IsExisting, folder.IsCollection, folder.IsReadOnly, folder.ContentType));

            IAONDAVObject missing = (IAONDAVObject)dav.GetSingle(new[] { "private", "a", "new" }, false);
            Assert.Equal((false, false), (missing.IsExisting, missing.IsReadOnly));
            // A missing path still has a projector, which can create the item.
            missing.Projector.CreateDirectory(missing.RelativePath.ToPath());
            Assert.True(((IAONDAVObject)dav.GetSingle(new[] { "private", "a", "new" }, false)).IsCollection);
            // With true, a path that exists nowhere throws instead of returning an object.
            Assert.StartsWith("E5325-01:", Assert.Throws<FileNotFoundException>(() => dav.GetSingle(new[] { "private", "b" }, true)).Message);

            // The folders above mount paths are read-only and belong to no collection.
            IAONDAVObject root = (IAONDAVObject)dav.GetSingle(new string[0], false);
            Assert.Equal((true, true, true, null, null), (root.IsExisting, root.IsCollection, root.IsReadOnly, root.Projector, root.RelativePath));
            // The workspace root lists only the folder that holds the mount.
            Assert.Equal("private", Assert.Single(_ws.GetStats("dorleria:/").Elements).Name);
        }

        [Fact]
        public async Task NotificationsReachAcquirersAppEventAndTheStoreAndTheDashboardListsUsage()
        {
            List<INotificationInfo> seen = new List<INotificationInfo>();
            EventHandler<INotificationInfo> handler = (sender, info) => seen.Add(info);
            // AppEvent is static, so the handler is removed once the test no longer needs it.
            NotificationDispatcher.AppEvent += handler;
            using (ContactNotificationAcquirer acquirer = new ContactNotificationAcquirer())
            {
                await NotificationDispatcher.Raise("cfs:c5117-03?u=bob", "i1");
                // The same notification and instance raised a second time must not add a second
                // stored entry.
                await NotificationDispatcher.Raise("cfs:c5117-03?u=bob", "i1");
                await NotificationDispatcher.Raise("chat:notification:Other");
                // Translation gives the header as a resource key in braces.
                Assert.Equal("{CHAT.R.Credential.Notification.Header}", Assert.Single(await NotificationDispatcher.Translate("cfs:c5115-13?u=bob")).Header);
            }
            NotificationDispatcher.AppEvent -= handler;
            Assert.Equal(2, seen.Count);
            Assert.Equal("ContactAdd", seen[0].Actions);

            INotificationStore store = _ws.TryGetService<INotificationStore>();
            INotificationInfo kept = Assert.Single(await store.ReadNotifications(new Dictionary<string, string> { ["Status"] = "Unseen" }));
            Assert.Equal(("i1", "bob"), (kept.Instance, ((ContactImportParameters)kept.Parameters).UserName));
            // Returns true only when the status actually changes, so setting the same status again
            // gives false.
            Assert.True(await store.SetReceiptStatus("cfs:c5117-03?u=bob", "i1", NotificationReceiptStatus.Received));
            Assert.False(await store.SetReceiptStatus("cfs:c5117-03?u=bob", "i1", NotificationReceiptStatus.Received));
            // Receipt status survives a restart of the workspace.
            using (DORLERIAWorkspace again = new DORLERIAWorkspace(_dir))
            {
                Assert.Empty(await again.TryGetService<INotificationStore>().ReadNotifications(new Dictionary<string, string> { ["Status"] = "Unseen" }));
                Assert.Equal(NotificationReceiptStatus.Received, Assert.Single(await again.TryGetService<INotificationStore>().ReadNotifications(new Dictionary<string, string>())).Status);
            }

            WriteText("/private/a/one.txt", "1");
            WriteText("/private/a/two.txt", "2");
            IDashboardManager dashboard = _ws.TryGetService<IDashboardManager>();
            foreach (string uri in new[] { "/private/a/one.txt", "/private/a/two.txt", "/private/a/gone.txt", "/private/a/one.txt" })
            {
                dashboard.ReportItemUsage(new ItemUsageReport { URI = uri, Event = ItemUsageEvent.Read });
                // A short pause gives each report its own time, so the listed order does not
                // depend on timing. The path that does not exist is left out, and the repeated
                // path is listed once.
                Thread.Sleep(2);
            }
            Assert.Equal(new[] { "/private/a/one.txt", "/private/a/two.txt" }, (await dashboard.Read()).Select(i => i.WorkspaceURI));
        }

        [Fact]
        public async Task InventoryMountWritesTheUsersContact()
        {
            using RSA key = RSA.Create(2048);
            // Self-signed certificate, valid for one day.
            X509Certificate2 certificate = new CertificateRequest("CN=alice", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
            Assert.False(_ws.CanInventoryBeMounted);
            _ws.DefaultSecurity = new UserContext(certificate);
            // A security context is what makes the inventory mountable.
            Assert.True(_ws.CanInventoryBeMounted);

            await _ws.Mount();

            // Once the inventory is mounted, it cannot be mounted again.
            Assert.Equal((true, false), (_ws.IsInventoryAvailable, _ws.CanInventoryBeMounted));
            Assert.Equal("/@", _ws.TryGetService<IInventoryManager>().Entry.FileName);
            IManifestEntry contact = await _ws.ManifestCache.GetContactEntry("alice/KEY");
            // The contact takes its UPN from UserName and its display name from CommonName.
            Assert.Equal((ManifestKind.UserManifest, "alice/KEY", "alice"), (contact.Manifest.Template, contact.Manifest.GetPropertyText("UPN"), contact.Manifest.DisplayName));
            using (MemoryStream cer = new MemoryStream())
            {
                (await contact.ReadContent("certificate.cer")).CopyTo(cer);
                // certificate.cer holds exactly the certificate's raw encoded bytes.
                Assert.Equal(certificate.RawData, cer.ToArray());
            }
        }

        /// <summary>
        /// Unlike the wallet tests' context, this one reports no private key.
        /// </summary>
        private class UserContext : ISecurityContext
        {
            private readonly X509Certificate2 _certificate;

            public UserContext(X509Certificate2 certificate) => _certificate = certificate;
            public string UserName => "alice/KEY";
            public string CommonName => "alice";
            public string KeyIdentifier => "KEY";
            public bool HasPrivateKey => false;
            public bool IsExportable => false;
            public X509Certificate2 GetX509Certificate2(bool withkey = false) => _certificate;
            public byte[] GetEncodedCertificate() => _certificate.RawData;
            public X509Certificate2Collection GetX509CertificateCollection() => new X509Certificate2Collection(_certificate);
            public string GetCertHashString() => _certificate.Thumbprint;
            public IEnumerable<string> GetRepositoryURIs() => new string[0];
        }

        [Fact]
        public void PathsAndChangeSetsFollowTheirRules()
        {
            // "." and ".." are resolved, backslash counts as a separator, and empty segments are
            // dropped. "/a/./b/..\c//" gives a, c.
            Assert.Equal(new[] { "a", "c" }, PathBuilder.Parse(@"/a/./b/..\c//"));
            // An empty path is the root "/".
            Assert.Equal("/", new string[0].ToRootedPath());

            // Creates x holding y. The files below are added to y.
            Change dir = ChangeSetFactory.Directory("x/y");
            dir.Elements[0].Elements.Add(TextFile("f.txt", "f"));
            dir.Elements[0].Elements.Add(TextFile(".hidden", "h"));
            ChangeSet cset = ChangeSetFactory.CreateChangeSet().WithElement(dir).PrependPath(new[] { "r" });
            // Paths given to ExtractChange are relative to the change it is called on.
            Assert.Equal("f.txt", cset.Elements[0].ExtractChange("x/y/f.txt").Name);
            Assert.Null(cset.Elements[0].ExtractChange(new[] { "x", "z" }));
            // A name starting with a dot is not user-visible.
            Assert.False(cset.Elements[0].ExtractChange("x/y/.hidden").IsUserVisible());

            // Filter: false leaves a change and what it holds out, unless those are visited too.
            List<string> visited = new List<string>();
            // y is visited but refused, so it is dropped and its two files are never visited.
            ChangeSet kept = cset.Filter(f => { visited.Add(f.Path.ToPath()); return f.Change.Kind.IsContainer() && f.Change.Name != "y"; });
            Assert.Equal(new[] { "r", "r/x", "r/x/y" }, visited);
            Assert.Empty(kept.Elements[0].Elements[0].Elements);
            cset.Filter(f => { visited.Add(f.Path.ToPath()); return false; }, true);
            // With true, every change is visited despite false: r, x, y and the two files make 5.
            Assert.Equal(5, visited.Count - 3);
        }
    }
}
