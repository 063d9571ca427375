using Common;
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Content;
using DORLERIA.FileSystems;
using DORLERIA.Manifest;
using DORLERIA.Messages;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Shell.Abstract;
using DORLERIA.Streams;
using Security.Context;

namespace DORLERIA.Shell.Model
{
    /// <summary>
    /// Publishes the folder WorkingDirectory with a manifest of the Kind made from the fields:
    /// to its repositories (the default one when none is given), then to the publishers. Sets
    /// PublicationIdentifier.
    /// </summary>
    public class PublishInstruction : InstructionBase
    {
        private readonly List<IRepositoryLocator> _repositories = new List<IRepositoryLocator>();

        private readonly List<IRepositoryLocator> _publishers = new List<IRepositoryLocator>();

        private readonly List<string> _includes = new List<string>();

        public ManifestKind Kind;

        public string DisplayName;

        public string Description;

        public string LogoURI;

        public string MainContentURI;

        public string RevenueAccountURI;

        public bool EnableComments;

        public List<string> Keywords;

        public string MessageIntent;

        public List<PublicationReference> References;

        public PathSpecModel WorkingDirectory;

        public SharingGroup Participants = new SharingGroup();

        public string PublicationIdentifier;

        public PublishInstruction WithRepository(IRepositoryLocator repository)
        {
            return WithRepositories(new[] { repository }, false);
        }

        public PublishInstruction WithRepository(string uri)
        {
            return WithRepository(uri, false);
        }

        /// <summary>
        /// A null or blank URI adds nothing.
        /// </summary>
        public PublishInstruction WithRepository(string uri, bool publisher)
        {
            return WithRepositories(new[] { RepositoryManager.Lookup(uri) }, publisher);
        }

        public PublishInstruction WithRepositories(IEnumerable<IRepositoryLocator> repositories, bool publisher)
        {
            List<IRepositoryLocator> list = publisher ? _publishers : _repositories;
            // Nulls and locators already in the chosen list are skipped, so repeated calls add
            // each repository once.
            list.AddRange(repositories.Where(r => r != null && !list.Contains(r)));
            return this;
        }

        public PublishInstruction WithPublishers(IEnumerable<string> uris)
        {
            return WithRepositories((uris ?? Enumerable.Empty<string>()).Select(RepositoryManager.Lookup), true);
        }

        /// <summary>
        /// A file of WorkingDirectory that goes with the manifest.
        /// </summary>
        public PublishInstruction WithIncludeFile(string name)
        {
            _includes.Add(name);
            return this;
        }

        /// <summary>
        /// Any role not listed here grants owner.
        /// </summary>
        private static PublicationPermission GetPermission(SharingRole role)
        {
            switch (role)
            {
                case SharingRole.Reader:
                    return PublicationPermission.read;
                case SharingRole.Recipient:
                    return PublicationPermission.recipient;
                case SharingRole.Contributor:
                    return PublicationPermission.write;
                default:
                    return PublicationPermission.owner;
            }
        }

        /// <summary>
        /// The manifest is stored through a DORLERIAStream, and the locator it yields is what the
        /// file content is built from.
        /// </summary>
        private static byte[] Save(IPublicationManifestTemplate manifest)
        {
            using (DORLERIAStream stream = new DORLERIAStream())
            {
                manifest.Save(stream);
                return stream.PersistedLocator;
            }
        }

        /// <summary>
        /// Publishes the manifest (the identifier the folder's manifest has, else a new one), the
        /// main content and the files included, under the publication key and the keywords; a
        /// message also under its recipients' inboxes, for them and the author alone; a user
        /// manifest also under <c>cfs:user:&lt;name&gt;</c>, qualified and common. The folder's
        /// manifest then lists the publications.
        /// </summary>
        public override async Task ExecuteAsync(IInstructionContext context)
        {
            ISecurityContext security = context.GetSecurity(null, true);
            // With no repositories given, the context's default is the only target; the list is a
            // copy, so _repositories stays empty.
            List<IRepositoryLocator> targets = _repositories.Count > 0 ? _repositories.ToList() : new List<IRepositoryLocator> { context.GetRepository(null, true) };
            // A publisher that is also a target is dropped, so no repository receives the
            // publication twice.
            List<IRepositoryLocator> publishers = _publishers.Where(p => !targets.Contains(p)).ToList();
            // Only a user manifest may omit WorkingDirectory; it then uses @/contacts followed by
            // the parsed user name.
            string[] directory = WorkingDirectory?.Path
                ?? (Kind == ManifestKind.UserManifest ? new[] { "@", "contacts" }.Concat(PathBuilder.Parse(security.UserName)).ToArray()
                : throw new ArgumentException("E5316-06: Publish needs a WorkingDirectory."));
            IManifestEntry entry = await context.Collections.ManifestCache.GetEntry(directory);
            // Reusing the folder's identifier makes a republish keep the same identifier and key
            // instead of starting a new publication.
            string pid = entry.Manifest?.PublicationIdentifier ?? PublicationOperations.CreatePublicationIdentifier();
            // The author is never a recipient, even when listed among Participants.
            List<SharingParticipant> recipients = Participants.Participants.Where(p => p.UserName != security.UserName).ToList();
            ICollectionManagerEntry collection = context.Collections.OpenCollection(directory);
            // Root only when the folder is exactly the collection's presentation path, not a
            // folder inside it.
            bool isroot = collection != null && collection.PresentationPath.SequenceEqual(directory);
            // Blank keywords are dropped, so they neither reach the manifest nor become anchors.
            List<string> keywords = (Keywords ?? new List<string>()).Where(k => !string.IsNullOrWhiteSpace(k)).ToList();

            IPublicationManifestTemplate manifest = XmlManifestFactory.Create(Kind.ToString());
            manifest.SetPropertyText(nameof(DisplayName), DisplayName, false);
            manifest.SetPropertyText(nameof(Description), Description, false);
            manifest.SetPropertyText(nameof(LogoURI), LogoURI, false);
            manifest.SetPropertyText(nameof(MainContentURI), MainContentURI, false);
            manifest.SetPropertyText(nameof(RevenueAccountURI), RevenueAccountURI, false);
            // False passes null rather than "false".
            manifest.SetPropertyText(nameof(EnableComments), EnableComments ? "true" : null, false);
            manifest.SetPropertyText(nameof(MessageIntent), MessageIntent, false);
            manifest.SetPropertyText("Author", security.UserName, false);
            manifest.SetPropertyText(nameof(PublicationIdentifier), pid, false);
            // Joined with spaces, e.g. [a, b] gives "a b"; none gives null.
            manifest.SetPropertyText(nameof(Keywords), keywords.Count > 0 ? string.Join(" ", keywords) : null, false);
            if (Kind == ManifestKind.UserManifest)
            {
                manifest.SetPropertyText("UPN", security.UserName, false);
                manifest.SetPropertyText("CommonName", security.CommonName, false);
            }
            if (Kind == ManifestKind.Message)
            {
                manifest.SetPropertyText("Recipient", string.Join(";", recipients.Select(p => p.UserName)), false);
            }
            if (isroot)
            {
                manifest.SetPropertyText("CollectionURI", collection.CollectionURI, false);
                manifest.SetPropertyText("CollectionTemplate", Kind.ToString(), false);
            }
            // Unlike the recipients list, every participant, the author included, gets a
            // permission here.
            foreach (SharingParticipant participant in Participants.Participants)
            {
                manifest.AddParticipant(participant);
                manifest.SetPermission(participant.UserName, GetPermission(participant.Role));
            }
            targets.ForEach(t => manifest.AddRepository(t.Location, false));
            publishers.ForEach(t => manifest.AddRepository(t.Location, true));
            // Validated before any content is read or sent, so an invalid manifest publishes
            // nothing.
            manifest.ValidateSchema();

            ChangeSet cset = ChangeSetFactory.CreateChangeSet().WithElement(ChangeSetFactory.File(ManifestCache.ManifestFileName, new DORLERIA4260Content(null, Save(manifest))));
            // A relative MainContentURI names a file in the folder and is published with it; an
            // absolute URI stays only a reference.
            IEnumerable<string> files = MainContentURI != null && !Uri.IsWellFormedUriString(MainContentURI, UriKind.Absolute) ? _includes.Prepend(MainContentURI) : _includes;
            foreach (string name in files)
            {
                using (Stream stream = context.Collections.OpenRead(directory.Concat(PathBuilder.Parse(name))))
                {
                    cset.ReplaceElement(ChangeSetFactory.File(name, new AdHocStreamContent(stream, true)));
                }
            }
            if (Kind == ManifestKind.UserManifest)
            {
                // A user manifest also carries the user's encoded certificate as certificate.cer.
                cset.ReplaceElement(ChangeSetFactory.File("certificate.cer", new DORLERIA4260Content(null, security.GetEncodedCertificate())));
            }

            // The publication key is the SHA-256 of the identifier, so the same identifier always
            // gives the same key.
            PublicationManifestHeader header = new PublicationManifestHeader
            {
                PublicationIdentifier = pid,
                PublicationKey = pid.ToSHA256(),
                Kind = Kind.ToString(),
                DisplayName = DisplayName,
                Description = Description,
                Author = security.UserName,
                Recipient = Kind == ManifestKind.Message ? string.Join(";", recipients.Select(p => p.UserName)) : null,
                MessageIntent = MessageIntent,
                CollectionURI = isroot ? collection.CollectionURI : null,
                CollectionTemplate = isroot ? Kind.ToString() : null,
                References = References,
                ContentRepositories = targets.Concat(publishers).Select(t => t.Location).ToList()
            };
            // Anchors are the publication key, one SHA-256 per keyword and, for a user manifest,
            // the hashes of "cfs:user:" plus the qualified name and plus the common name.
            List<byte[]> anchors = new List<byte[]> { header.PublicationKey };
            anchors.AddRange(keywords.Select(k => k.ToSHA256()));
            if (Kind == ManifestKind.UserManifest)
            {
                anchors.Add(("cfs:user:" + security.UserName).ToSHA256());
                anchors.Add(("cfs:user:" + security.CommonName).ToSHA256());
            }
            List<PublicationResult> results = new List<PublicationResult>();
            // Targets first, then publishers, one at a time; an exception stops the rest, and
            // results[0] is always the first target.
            foreach (IRepositoryLocator target in targets.Concat(publishers))
            {
                PublishTask task = new PublishTask(cset, target, security, PublicationManager.HeaderContentType).WithAnchors(anchors).WithHeader(header);
                if (Kind == ManifestKind.Message)
                {
                    // Only for a message: inbox anchors for each recipient, access for each with
                    // their role's permission, and owner access for the author.
                    task.WithAnchors(recipients.Select(p => MessageManager.GetInboxAnchor(p.UserName)));
                    recipients.ForEach(p => task.WithAccess(p.UserName, GetPermission(p.Role).ToString()));
                    task.WithAccess(security.UserName, PublicationPermission.owner.ToString());
                }
                results.Add(await task.Start());
            }

            ((PublicationManager)context.Collections.GetService<IPublicationManager>()).Register(new PublicationStatusRecord
            {
                PublicationIdentifier = pid,
                ManifestKind = Kind,
                DisplayName = DisplayName,
                Description = Description,
                Author = security.UserName,
                ContentKey = results[0].ContentKey,
                Repositories = header.ContentRepositories
            });
            // The manifest is saved again, now listing the results, and written into the folder;
            // the copy sent to the repositories was saved before and lacks them.
            manifest.SetPublications(results, null);
            context.GetProjector(false, false, null, null).IO.Write(ChangeSetFactory.CreateChangeSet()
                .WithElement(ChangeSetFactory.File(ManifestCache.ManifestFileName, new DORLERIA4260Content(null, Save(manifest))))
                .PrependPath(directory));
            // Set only after every publish and the local write have completed.
            PublicationIdentifier = pid;
            if (!context.IsSilent)
            {
                context.Print(pid, LogSeverity.information);
            }
        }
    }
}
