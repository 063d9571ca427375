/*
 * Serves the READ command for chat by resolving the target path's manifest entry into a
 * presentation model and then dispatching on the command's action to one of many readers. Every
 * action first needs that model's change set to hold at least one element, and dashboard usage is
 * reported whenever the entry carries a manifest. Each reader adds one or more objects to the
 * shared Context.Result, either directly or through AddResult. Callers may therefore receive
 * several items, such as a pagination record followed by a collection. Errors are captured and
 * rethrown, and the finally block traces both successful and failed runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Common;
using DORLERIA;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Changes;
using DORLERIA.Extensions;
using Applications.Chat.Converters;
using Applications.Chat.Data;
using Applications.Chat.Operations.Abstract;
using Applications.Chat.Services;
using Applications.Chat.Manifest;
using Applications.Chat.Manifest.Presentations;
using CFS.Commands.Database.Parameters;
using DORLERIA.Web.DAV;
using DORLERIA.Manifest;
using Communication.Interfaces;
using CFS.Commands.Database.Results;
using DORLERIA.Collections.Data;
using DORLERIA.Interfaces;
using DORLERIA.FileSystems;
using DORLERIA.Validation;
using DORLERIA.Dashboard;
using DORLERIA.Messages.Data;
using DORLERIA.Notifications;

namespace Applications.Chat.Operations.Implementation
{
    internal class ChatReadOperation : Operation
    {
        /// <summary>
        /// A null action is reported as default, matching Execute, where null and default both read
        /// the full chat result.
        /// </summary>
        public override string ActionCode => this.Command.Action ?? "default";
        public override string CommandName => "READ";
        protected IDAVFileSystemBinding2 FS2 => Context.Server.FileSystem;
        public ChatReadCommand Command { get; }

        public ChatReadOperation(OperationContext context) : base(context)
        {
            this.Command = (ChatReadCommand)context.Command;
            // Done in the constructor so the command's path is in place before Execute and
            // ToDebugString run.
            SetLogicalPath(Command.LogicalPath);
        }
        public override string ToDebugString()
        {
            // The action in parentheses and the quoted path are each appended only when present,
            // since concatenating null adds nothing; action item-only with no path yields the base
            // string plus " (item-only)".
            return base.ToDebugString()
                + (this.Command.Action == null ? null : " (" + this.Command.Action + ")")
                + (this.Command.LogicalPath == null ? null : " " + this.Command.LogicalPath.Quote());
        }
        public override async Task Execute()
        {
            // Declared outside the try so the finally block can tell success from failure when
            // deciding whether and how to trace.
            Exception error = null;
            var result = this.Context.Result;

            try
            {

                // Resolution happens before the switch, so even actions that ignore pmodel, such
                // as mount-table-listing or notification-listing, fail when the path's manifest
                // entry yields no change.
                var pmodel = PresentationFactory.GetModel(await GetManifestEntry());
                var davo = pmodel.GetDAVObject(FS2);
                var changeset = pmodel.ChangeSet;
                var change = changeset.Elements.FirstOrDefault();

                // An empty change set is treated as a missing file, before any action is
                // considered.
                if (change == null)
                {
                    throw new FileNotFoundException("E4348-02: file not found.");
                }

                // Usage is reported only for entries that carry a manifest, and this happens for
                // every action, including the listings.
                if (pmodel.CacheEntry.Manifest != null)
                {
                    ReportToDashboard(DORLERIA.Dashboard.ItemUsageEvent.Read);
                }

                switch (this.Command.Action)
                {
                    case null:
                    case "default":
                    case "chat-result":
                        // The default, chat-result and item-only actions differ only in itemonly:
                        // item-only passes no child change set to the converter.
                        result.Items.Add(await ReadChatResult(change, davo, pmodel, false));
                        break;
                    case "item-only":
                        result.Items.Add(await ReadChatResult(change, davo, pmodel, true));
                        break;
                    case "contact":
                        // If the presentation has no ContactRecord properties, nothing is added
                        // and the result stays empty without error.
                        if (pmodel.Presentation.GetProperties(typeof(ContactRecord)) is ContactRecord contact)
                        {
                            result.Items.Add(contact);
                        }
                        break;
                    case "collection-properties":
                        result.Items.Add(ReadCollectionProperties(davo));
                        break;
                    case "properties":
                        AddResult(pmodel.Presentation.GetProperties());
                        break;
                    case "publication-properties":
                        AddResult(pmodel.Presentation.GetProperties(typeof(PublicationProperties)));
                        break;
                    case "file-properties":
                        result.Items.Add(ReadFileProperties(change, davo));
                        break;
                    case "manifest":
                        await ReadManifest();
                        break;
                    case "conversation-status":
                        result.Items.Add(await ReadConversationStatus(pmodel, davo));
                        break;
                    case "contact-listing":
                        result.Items.Add(await ReadContactListing());
                        break;
                    case "identity-listing":
                        await ReadIdentityListing();
                        break;
                    case "message-listing":
                        await ReadMessageListing();
                        break;
                    case "message-view":
                        // With a publication identifier, the message is looked up in the message
                        // store and its own model is read; otherwise the model already resolved
                        // for the path is used.
                        if (this.Command.PublicationIdentifier is string mid)
                        {
                            await ReadMessageByPID(mid);
                        }
                        else
                        {
                            await ReadMessage(pmodel);
                        }
                        break;

                    case "mount-table-listing":
                        await MountTableListing();
                        break;
                    case "dashboard-settings":
                        DashboardSettings();
                        break;

                    case "bucket-listing":
                    case "dashboard-listing":
                        await DashboardListing();
                        break;
                    case "comment-listing":
                        await CommentListing();
                        break;
                    case "notification-listing":
                        await NotificationListing();
                        break;

                    // Unknown actions fail here, after the manifest entry has been resolved and
                    // usage reported.
                    default:
                        throw new ArgumentException("E4379-02: result format " + this.Command.Action.Quote() + " was not supported.");
                }
            }
            catch (Exception x)
            {
                error = x;
                // The bare throw keeps the original stack trace; the exception is captured only
                // for the trace below.
                throw;
            }
            finally
            {
                // Runs on success and failure alike, and the null-conditional keeps the rooted
                // path null when Path was never set.
                if (ShouldTrace(error))
                {
                    TraceResult(
                        Command, error, "M4345-07", this.Path?.ToRootedPath());
                }
            }
        }

        private async Task<object> ReadContactListing()
        {
            // An empty path means the default contacts container.
            var path = this.Path.Length == 0 ? ContactsPath : Path;
            return await ContactCollectionFactory.GetContacts(
                Collections, path, Command.Filtering, null);
        }

        private async Task ReadIdentityListing()
        {
            // Only the default location tolerates a missing container; an explicit path that does
            // not exist is an error.
            var isdefault = this.Path.Length == 0;
            var path = isdefault ? ContactsPath : Path;
            ContactCollection listing;

            if (Collections.Exists(path))
            {
                // Owners are the user names of certificate contexts that hold a private key. A
                // contact is kept only if its UPN is in this set, so the listing shows only
                // identities whose keys are present.
                var ownernames = Server.Certificates.Contexts
                    .Where(c => c.HasPrivateKey)
                    .Select(c => c.UserName)
                    .ToHashSet();
                listing = await ContactCollectionFactory.GetContacts(
                    Collections, path, null, r => ownernames.Contains(r.UPN));
            }
            else
            {
                if (!isdefault)
                {
                    throw new FileNotFoundException(
                        "E4978-08: contacts container " + path.ToRootedPath().Quote() + " was not found.");
                }
                // A missing default container gives an empty listing rather than an error.
                listing = new ContactCollection();
            }

            AddResult(listing);
        }

        private async Task<CollectionStatus> ReadConversationStatus(
            PresentationModel pmodel, IAONDAVObject davo)
        {

            string[] participants = null;
            string cid;

            Log.Create(LogSeverity.pimp)
                .WithHeader("[{0,-30}] R4498-14: TODO: determine collection status:", this)
                .WithFormattedData(new
                {
                    uri = this.Path.ToRootedPath(),
                    ver = pmodel.Template,
                    rpath = davo.RelativePath?.ToPath(),
                    disc = this.Command.Discriminator,
                    coll = davo.IsCollection,
                    exist = davo.IsExisting,
                })
                .Submit();

            // The conversation URI comes from the presentation. For a contact, it is built from
            // the command's discriminator and the pair of current user and contact. For a
            // publication, it is the manifest's collection URI, which is null when there is no
            // manifest.
            switch (pmodel.Presentation)
            {
                case ContactPresentation cp:
                    participants = new string[] { UserName, cp.UPN };
                    cid = BuildConversationURI(this.Command.Discriminator, participants);
                    break;

                case PublicationPresentation pp:
                    cid = pp.Manifest?.CollectionURI;
                    break;

                default:
                    throw new NotSupportedException(
                        "E4498-16: presentation [" + pmodel.Presentation + "] was not supported.");
            }

            // A null URI from the publication case fails here, as does a malformed one.
            if (!CollectionUriValidator.IsValidCollectionURI(cid, false))
            {
                throw new ArgumentException("E4549-01: invalid or missing collection-uri.");
            }

            var status = await GetCollectionStatus(cid);

            // The discriminator is copied onto the status for every presentation, not only
            // contacts.
            status.Discriminator = Command.Discriminator;

            // Only the contact case sets participants, so only it gets an ACL granting write to
            // both users.
            if (participants != null)
            {
                status.ACL = new AccessControlCollection().WithParticipants(
                    "write", participants);
            }

            return status;
        }

        private string BuildConversationURI(string discriminator, string[] participants)
        {
            // The URI construction is delegated and then traced with its inputs; with the two
            // participants from ReadConversationStatus, the message reports 2.
            var result = PublicationOperations.BuildConversationURI(discriminator, participants);
            Trace(true,
                "M4546-05: using default conversation-uri "
                + result.Quote()
                + " including " + participants.Length
                + " participants:", ObjectDebugFormatter.ToDebugString(new
                {
                    discriminator,
                    participants,
                }));
            return result;
        }

        private async Task ReadManifest()
        {
            // The presentation is fetched afresh from the manifest cache by path rather than taken
            // from the model built in Execute. Two results are added: properties first, then the
            // manifests.
            IPresentation pres =
                await PresentationFactory.GetPresentation(
                    Server.Collections.ManifestCache, this.Path);
            AddResult(pres.Properties);
            var manifests = new ManifestCollection();
            manifests.Items = pres.ManifestResults.ToList();
            AddResult(manifests);
        }

        private FileProperties ReadFileProperties(Change change, IAONDAVObject davo)
        {
            var props = new FileProperties();
            props.URI = davo.Path.ToRootedPath();
            // The author is kept only if it is a string; any other value becomes null.
            props.Author = change.R.Author as string;
            // Missing times fall back to the type's default value instead of failing.
            props.CreationTime = change.R.Incarnation.GetValueOrDefault();
            props.ChangeTime = change.R.ChangeTime.GetValueOrDefault();
            props.ContentType = davo.ContentType;
            // Size fields are filled only for stream content with a known size, and FileSizeRID is
            // derived from that size by the converter.
            if (change.Content is IStreamContent content
                && content.FileSize is long size)
            {
                props.FileSize = size;
                props.FileSizeRID = ChatChangeSetConverter.ConvertFileSize(size);
            }
            return props;
        }

        private async Task<ChatReadResult> ReadChatResult(
            Change change,
            IAONDAVObject davo,
            PresentationModel pmodel,
            bool itemonly,
            bool withparticipants = true,
            bool withattachments = true)
        {
            // Without paging from the command, an empty parameter set is used.
            var pagination = this.Command.Pagination ?? new RecordSetPaginationParameters();
            // For item-only reads, no change set is passed. Otherwise a new change set wraps the
            // change's child elements, which become the listing's entries.
            var changes =
                itemonly
                ? null
                : ChangeSetFactory.CreateChangeSet().WithElements(change.Elements);
            var path = pmodel.Path;
            // For a file, the base URI is its parent, so a path of three segments yields the
            // rooted form of the first two. Collections, and an empty path, use the path itself.
            var basepath =
                change.IsFile() && path.Length > 0
                ? path.Take(path.Length - 1).ToRootedPath()
                : path.ToRootedPath();

            // Every setting is applied to one converter before ConvertToListing, which receives
            // the change set built above (null for item-only).
            var listing = await new ChatChangeSetConverter()
                .WithBaseURI(basepath)
                .WithNavigationPath(path.ToPath())
                .WithPagination(pagination)
                .WithProjector(davo.Projector, davo.RelativePath)
                .WithCollectionURI(davo.CollectionURI)
                .WithRenderingTemplate(this.Command.RenderingTemplate)
                .WithFiltering(Command.Filtering)
                .WithPresentationModel(pmodel)
                .WithManifestCache(this.ManifestCache)
                .WithActor(this.Security)
                .ConvertToListing(changes);

            // Participants come from the cached manifest's contacts; with no manifest, the list is
            // null.
            if (withparticipants || Command.WantParticipants)
            {
                listing.Participants = pmodel.CacheEntry.Manifest?.GetParticipantContacts()?.ToList();
            }

            // Path segments are decorated only after conversion, because the listing and its path
            // exist only once the converter has run.
            await DecoratePathSegmentList(listing.Path);

            return listing;
        }
        private async Task<ChatReadResult> ReadMessage(
            Change change, IAONDAVObject davo, PresentationModel pmodel)
        {
            return await ReadChatResult(change, davo, pmodel, true, true, true);
        }

        private async Task ReadMessageByPID(string pid)
        {
            // A pid unknown to the message store raises file not found.
            var msg = await Collections.Messages.GetMessage(pid);
            if (msg != null)
            {
                // The message is addressed by a path of two segments, "~" and its content key in
                // base32, and resolved through the manifest cache into a fresh model.
                var path = new[] { "~", msg.ContentKey.ToBase32() };
                var pmodel = PresentationFactory.GetModel(await ManifestCache.GetEntry(path));
                await ReadMessage(pmodel);
            }
            else
            {
                throw new FileNotFoundException("E4625-10: message publication not found.");
            }
        }

        private async Task ReadMessage(PresentationModel pmodel)
        {
            // The model's own change is read as the item. The read is always item-only with
            // participants and attachments, and the result is added rather than returned.
            var change = pmodel.Self;
            var davo = pmodel.GetDAVObject(this.FS2);

            AddResult(
                await ReadChatResult(change, davo, pmodel, true, true, true));
        }

        private CollectionProperties ReadCollectionProperties(IAONDAVObject davo)
        {
            // Fields are filled only when the projector's IO is a DORLERIA4260Namespace, so for
            // any other projector the record goes back with its defaults.
            var result = new CollectionProperties();
            // Properties are filled only for projectors backed by an DORLERIA4260Namespace; otherwise
            // an empty record is returned.
            if (davo.Projector is IFileSystemProjector proj
                && proj.IO is DORLERIA4260Namespace ns)
            {
                result.FileName = davo.Path.ToRootedPath();
                result.LocalCacheDirectory = RM.LocalCacheDirectory;
                result.ConnectionString = ns.ConnectionString;
                result.ContainerFile = ns.ContainerFile;
            }
            return result;
        }

        private async Task ReadMessageListing()
        {
            RecordSetPaginationResult rpr = null;
            var result = new MessageCollection();
            var readparams = new MessageReadingParameters();

            var pag = this.Command.Pagination;
            if (pag != null)
            {
                readparams.Offset = pag.Skip;
                // A Top of zero means 20: Skip 40 with Top 0 reads at offset 40 with fetch 20, and
                // the pagination result echoes Skip 40 and Top 20.
                readparams.Fetch = pag.Top == 0 ? 20 : pag.Top;
                readparams.SortingKey = pag.SortingKey;
                readparams.Descending = pag.SortDescending;
                // A pagination result is created only when the command supplied paging, and its
                // Total is filled in after the read.
                rpr = new RecordSetPaginationResult();
                rpr.Skip = readparams.Offset;
                rpr.Top = readparams.Fetch;
            }

            var filt = this.Command.Filtering;
            if (filt != null)
            {
                // Each filter argument is mapped one to one through ConvertMessageFilter.
                readparams.Filters = filt.Filters.ConvertAll(ConvertMessageFilter);
            }

            var response = await Collections.Messages.Read(readparams);

            result.Actions = ChatMenuFactory.GetActions(new[]{
                    ChatCommandID.MessageSend,
                    ChatCommandID.ChannelCreate,
                    ChatCommandID.Refresh
                    }).ToList();
            // Messages are converted in the order the store returned them, and TotalCount comes
            // from the store rather than from the page size.
            result.Messages = response.Messages.Select(MessageConverter.ConvertMessage).ToList();
            result.TotalCount = response.TotalCount;

            if (rpr != null)
            {
                rpr.Total = result.TotalCount;
                // The pagination record is added before the message collection.
                AddResult(rpr);
            }

            AddResult(result);
        }

        private MessageReadingFilter ConvertMessageFilter(RecordSetFilterArgument argument)
        {
            var result = new MessageReadingFilter();
            result.Property = argument.Property;
            // The argument's Condition becomes the filter's Value, and the property name is
            // carried over unchanged.
            result.Value = argument.Condition;
            return result;
        }

        private async Task MountTableListing()
        {
            var result = new MountStatusCollection();

            // Without a mount manager service, the listing cannot be built and the call fails.
            if (!Collections.TryGetService(out DORLERIA.Interfaces.IMountManager mountManager))
            {
                throw new NotSupportedException("E4940-10: mount-manager unavailable.");
            }

            var records = await mountManager.ReadMountRecords(null);
            result.Records = records.Select(ConvertMountRecord).ToList();
            result.Actions = ChatMenuFactory.GetActions(new[]{
                ChatCommandID.CollectionMount,
                ChatCommandID.Refresh
                }).ToList();

            // An empty pagination result is added ahead of the collection; the mount records
            // themselves are not paged.
            var rpr = new RecordSetPaginationResult();
            AddResult(rpr);
            AddResult(result);
        }

        private MountStatusRecord ConvertMountRecord(MountTableRecord record)
        {
            var result =
                new MountStatusRecord
                {
                    CollectionURI = record.CollectionURI,
                    MountState = record.MountState.ToString(),
                    MountMode = record.MountMode.ToString(),
                    MountPath = record.MountPath?.TrimPrefix("/"), // drop the prefix for display
                    FirstMounted = record.FirstMounted,
                    ManifestKind = record.ManifestKind,
                    DisplayName = record.DisplayName,
                    Description = record.Description,
                    Repositories = new RepositoryList
                    {
                        Locations = record.Repositories.ToList(),
                    },
                };
            var flags = new ChatItemMenuFlags();
            flags.ismountrecord = true;
            // Only Mounted records can be viewed and only NotMounted ones can be mounted; any
            // other state enables neither action.
            flags.ismounted = record.MountState == MountState.Mounted;
            flags.canmount = record.MountState == MountState.NotMounted;
            flags.canview = flags.ismounted;
            result.Actions = ChatMenuFactory.GetActions(flags).ToList();
            return result;
        }

        private void DashboardSettings()
        {
        }
        private async Task DashboardListing()
        {
            var cols = this.Collections;
            var items = await Dashboard.Read();
            var result = new WorkspaceBucketCollection();
            // Buckets are created concurrently, and Task.WhenAll keeps them in the dashboard's
            // item order.
            result.Items = (await Task.WhenAll(
                items.Select(e => DashboardBucketFactory.CreateBucket(cols, e))
                )).ToList();
            AddResult(result);
        }
        private async Task CommentListing()
        {
            var colinfo = await this.GetContainingCollection();
            // When the operation targets an item inside the collection, that item's own manifest
            // is used; at the collection root, the collection's manifest is used. Repositories
            // always come from the collection manifest.
            IPublicationManifest manifest =
                colinfo.RelativePath.Length != 0
                ? (await this.Manifest).Manifest
                : colinfo.Manifest;
            Collections.GetService(out IPostingManager postingManager);
            var postings = await postingManager.ReadPostings(
                manifest, this.Security, colinfo.Manifest?.Repositories);
            var result = new PostingCollection();
            result.Items = postings.Select(ConvertPosting).ToList();
            AddResult(result);
        }

        /// <summary>
        /// Converts a posting.
        /// </summary>
        private PostingRecord ConvertPosting(PostingResult argument)
        {
            // Only the workspace URI is carried over into the record.
            return new PostingRecord
            {
                WorkspaceURI = argument.WorkspaceURI,
            };
        }

        private async Task NotificationListing()
        {
            var result = new NotificationCollection();
            var parms = new System.Collections.Generic.Dictionary<string, string>();
            if (!Collections.TryGetService(
                out INotificationStore notificationStore))
            {
                throw new ApplicationException(
                    "E5094-01: notification store unavailable.");
            }
            // prepare parameters for notification query
            parms.Add("Status", "Unseen");
            var notifications = await notificationStore.ReadNotifications(parms);
            // Each notification is converted by the shared converter on the base Operation.
            result.Indications = notifications
                .Select(Operation.ConvertNotification)
                .ToList();
            AddResult(result);
        }
    }
}
