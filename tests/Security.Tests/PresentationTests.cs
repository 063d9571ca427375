using System.Text;
using Applications.Chat;
using Applications.Chat.Converters;
using Applications.Chat.Data;
using Applications.Chat.Data.Abstract;
using Applications.Chat.Data.Dashboard;
using Applications.Chat.Manifest;
using Applications.Chat.Services;
using CFS.Commands.Database.Parameters;
using Common;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Dashboard;
using DORLERIA.Manifest;
using DORLERIA.Web.DAV;
using Xunit;

namespace Security.Tests
{
    public class PresentationTests : IDisposable
    {
        /// <summary>
        /// A fresh directory per test, because xUnit constructs and disposes this class once for
        /// each test.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "pr-" + Guid.NewGuid().ToString("N"));

        private readonly DORLERIAWorkspace _ws;

        public PresentationTests()
        {
            _ws = new DORLERIAWorkspace(_dir);
            // Everything under /private/a belongs to this one collection. The root "/" stays
            // outside any collection.
            _ws.Mount("cfs:collection:A", "/private/a", true, true, null);
            Write("/private/a/a.txt", "hi");
            Write("/private/a/b.txt", new string('x', 12345));
            // This dot-file is written so the listing can show that it is left out.
            Write("/private/a/.hidden", "-");
            // A folder that holds a manifest takes its display name and kind from that manifest.
            Write("/private/a/notes/manifest.xml", "<manifest xmlns=\"urn:dorleria:manifest:1\" kind=\"SharedFolder\"><property name=\"DisplayName\">Notes</property></manifest>");
        }

        public void Dispose()
        {
            _ws.Dispose();
            // The workspace is disposed first so that it no longer uses the files when the
            // directory is removed.
            Directory.Delete(_dir, true);
        }

        private void Write(string path, string text)
        {
            // The last name is the file. The names before it become the folders the change set is
            // prepended with.
            string[] names = PathBuilder.Parse(path).ToArray();
            _ws.Write(ChangeSetFactory.CreateChangeSet().WithElement(WorkspaceTests.TextFile(names.Last(), text)).PrependPath(names.Take(names.Length - 1)));
        }

        /// <summary>
        /// As READ default and item-only list an item.
        /// </summary>
        private async Task<ChatReadResult> Read(string path, bool itemonly, RecordSetPaginationParameters pagination = null, RecordSetFilteringParameters filtering = null)
        {
            PresentationModel model = PresentationFactory.GetModel(await _ws.ManifestCache.GetEntry(PathBuilder.Parse(path)));
            IAONDAVObject davo = model.GetDAVObject(new DAVWebCMB(_ws, null));
            // The model's change set must hold exactly its own item. Its elements are the rows of
            // a full listing.
            Change change = Assert.Single(model.ChangeSet.Elements);
            Assert.Same(model.Self, change);
            return await new ChatChangeSetConverter()
                .WithBaseURI(model.URI)
                .WithNavigationPath(model.Path.ToPath())
                .WithPagination(pagination ?? new RecordSetPaginationParameters())
                .WithProjector(davo.Projector, davo.RelativePath)
                .WithCollectionURI(davo.CollectionURI)
                .WithFiltering(filtering)
                .WithPresentationModel(model)
                .WithManifestCache(_ws.ManifestCache)
                .ConvertToListing(itemonly ? null : ChangeSetFactory.CreateChangeSet().WithElements(change.Elements));
        }

        private static string Menu(IEnumerable<object> actions)
        {
            return ((ActionCommandIDList)Assert.Single(actions)).SList;
        }

        [Fact]
        public async Task ListingShowsTheVisibleElementsFoldersFirstWithTheirPresentations()
        {
            ChatReadResult listing = await Read("/private/a", false);

            // The hidden file is left out, and folders sort before files. That gives three rows
            // out of the four entries written.
            Assert.Equal(new[] { "notes", "a.txt", "b.txt" }, listing.Items.Select(i => i.Name));
            ChatItemData notes = listing.Items[0];
            Assert.Equal(("Notes", "/private/a/notes", "{CHAT.R.SharedFolder.Icon}", true), (notes.DisplayName, notes.URI, notes.IconRID, notes.IsContainer));
            // 12345 bytes is shown as 12 KB.
            Assert.Equal((12345L, "12 KB", "{CHAT.R.Icon.file}"), (listing.Items[2].FileSize, listing.Items[2].FileSizeRID, listing.Items[2].IconRID));
            // In the SList, " - " separates groups of commands.
            Assert.Equal("ItemView - ItemCopy ItemRename - ItemDelete - ItemProperties", Menu(listing.Items[1].Actions));
            Assert.Equal(("a", "/private/a", "cfs:collection:A", 3), (listing.BaseItem.Name, listing.BaseItem.URI, listing.CollectionURI, listing.Pagination.Total));
            Assert.Equal(new[] { "/", "/private", "/private/a" }, listing.Path.Segments.Select(s => s.URI));

            // Filters, sorting and paging apply in that order; an unknown field is refused.
            ChatReadResult page = await Read("/private/a", false,
                new RecordSetPaginationParameters { Skip = 1, Top = 1, SortDescending = true },
                new RecordSetFilteringParameters().WithFilter("Name", "TXT"));
            // "TXT" matches both .txt names regardless of case, so Total is 2 and is counted
            // before paging. Sorted descending they are b.txt, a.txt. Skip 1 and Top 1 leave
            // a.txt.
            Assert.Equal(("a.txt", 2), (Assert.Single(page.Items).Name, page.Pagination.Total));
            Assert.StartsWith("E5327-51:", (await Assert.ThrowsAsync<ArgumentException>(() => Read("/private/a", false, null, new RecordSetFilteringParameters().WithFilter("Nope", "x")))).Message);

            // An item alone has no rows; a file is its own item.
            ChatReadResult file = await Read("/private/a/b.txt", true);
            Assert.Null(file.Items);
            Assert.Equal(("b.txt", "12 KB"), (file.BaseItem.Name, file.BaseItem.FileSizeRID));

            // The workspace root lies in no collection: read-only, with the workspace's menu.
            ChatReadResult root = await Read("/", false);
            Assert.Equal("private", Assert.Single(root.Items).Name);
            // The root is read-only, so it offers no DirectoryCreate.
            Assert.StartsWith("MountTableListing - ", Menu(root.BaseItem.Actions));
            Assert.DoesNotContain("DirectoryCreate", Menu(root.BaseItem.Actions));

            // Sizes use powers of 1024. 1023 stays in bytes, 1024 is 1 KB, 12345 is 12 KB, and 5
            // << 20 = 5242880 is 5 MB.
            Assert.Equal(new[] { "0 B", "1023 B", "1 KB", "12 KB", "5 MB" }, new long[] { 0, 1023, 1024, 12345, 5 << 20 }.Select(ChatChangeSetConverter.ConvertFileSize));
        }

        [Fact]
        public async Task PresentationsFollowTheManifestKindOrTheFileType()
        {
            // As MANIFEST inquiry and READ properties see a folder with a manifest.
            PresentationModel notes = PresentationFactory.GetModel(await _ws.ManifestCache.GetEntry(new[] { "private", "a", "notes" }));
            PublicationProperties properties = Assert.IsType<PublicationProperties>(notes.Presentation.Properties);
            Assert.Equal(("Notes", "SharedFolder", "/private/a/notes"), (properties.DisplayName, properties.Kind, properties.WorkspaceURI));
            Assert.Equal(new[] { "listing", "publication-properties" }, notes.Presentation.RenderingTemplates);
            Assert.Equal("PublicationManifest", Assert.Single(notes.GetPublicationTemplates()).PublicationType);
            Assert.False(notes.Presentation.IsReadOnly);

            IPresentation text = PresentationFactory.GetPresentation(await _ws.ManifestCache.GetEntry(new[] { "private", "a", "a.txt" }));
            Assert.Equal(new[] { "text-editor", "file-properties" }, text.RenderingTemplates);
            // A plain file has no properties of its own.
            Assert.Null(text.GetProperties());

            Write("/private/a/m/manifest.xml", "<manifest xmlns=\"urn:dorleria:manifest:1\" kind=\"Message\"><property name=\"MessageIntent\">SharingInvitation</property></manifest>");
            IPresentation message = PresentationFactory.GetPresentation(await _ws.ManifestCache.GetEntry(new[] { "private", "a", "m" }));
            Assert.Equal(("{CHAT.R.Message.Icon}", "SharingInvitation"), (((MessageHeader)message.Properties).IconRID, ((MessageHeader)message.Properties).MessageIntent));
            // The sharing-invitation intent adds CollectionMount after the message commands.
            Assert.Equal("MessageReply MessageForward MessageDelete - CollectionMount", Menu(ChatMenuFactory.GetActions(message)));

            // As READ mount-table-listing gives its menus.
            Assert.Equal("ItemView - CollectionUnMount CollectionRemove - ItemProperties", Menu(ChatMenuFactory.GetActions(new ChatItemMenuFlags { ismountrecord = true, ismounted = true, canview = true })));
            Assert.Equal("CollectionMount Refresh", Menu(ChatMenuFactory.GetActions(new[] { ChatCommandID.CollectionMount, ChatCommandID.Refresh })));
            // A credential offers its export; a contact offers the contact's export only.
            Assert.Equal("ContactPublish - CredentialExport", Menu(ChatMenuFactory.GetActions(new ChatItemMenuFlags { iscredential = true })));
            Assert.DoesNotContain("CredentialExport", Menu(ChatMenuFactory.GetActions(new ChatItemMenuFlags { iscontact = true })));
        }

        [Fact]
        public async Task DashboardBucketsFollowTheManifestKindAndSummarizePostings()
        {
            ChatItemGenerator posting = new ChatItemGenerator(_ws)
                .WithContent("<p>Hello <b>world</b></p><script>x()</script>")
                .WithAttachments(new List<object> { new MessageAttachment { FileName = "pic.png", Content = Convert.ToBase64String(new byte[] { 1, 2, 3 }) } })
                .WithPermissions(new List<string> { "comment", "honoration" });
            posting.IncludeItemName = true;
            _ws.Write(posting.ChangeSet.PrependPath(new[] { "private", "a" }));
            // The base64 of three bytes is stored decoded, as a 3-byte file beside the posting.
            Assert.Equal(3L, _ws.GetStats("/private/a/" + posting.ItemName + "/pic.png").Content.FileSize);

            IDashboardManager dashboard = _ws.TryGetService<IDashboardManager>();
            foreach (string uri in new[] { "/private/a/b.txt", "/private/a/notes", "/private/a/" + posting.ItemName })
            {
                dashboard.ReportItemUsage(new ItemUsageReport { URI = uri, Event = ItemUsageEvent.Read });
                // The pause gives each usage report a distinct time, so the dashboard's order can
                // be checked. The last reported item comes back first.
                Thread.Sleep(2);
            }
            DashboardBucket[] buckets = await Task.WhenAll((await dashboard.Read()).Select(e => DashboardBucketFactory.CreateBucket(_ws, e)));

            Assert.IsType<PostingBucket>(buckets[0]);
            // The summary is the markup's text: tags are stripped and the script's content is left
            // out.
            Assert.Equal(("Posting", "Hello world", "{CHAT.R.Posting.Icon}"), (buckets[0].Kind, buckets[0].ContentSummary, buckets[0].IconRID));
            Assert.Equal("Notes", Assert.IsType<CollectionBucket>(buckets[1]).DisplayName);
            // A file without a manifest falls back to the generic bucket and the file icon.
            Assert.Equal(("b.txt", "{CHAT.R.Icon.file}"), (Assert.IsType<SomeDashboardBucket>(buckets[2]).FileName, buckets[2].IconRID));

            // The posting's manifest carries its permissions into the menu.
            IPresentation presentation = PresentationFactory.GetPresentation(await _ws.ManifestCache.GetEntry(new[] { "private", "a", posting.ItemName }));
            // The granted "comment" and "honoration" permissions add the posting commands.
            Assert.Equal("ItemView - PostingCreate - ItemCopy ItemRename PostingListing PostingHonorate - ItemProperties", Menu(ChatMenuFactory.GetActions(presentation, true)));
        }
    }
}
