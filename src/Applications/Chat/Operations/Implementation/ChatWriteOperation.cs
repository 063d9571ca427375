/*
 * Runs a chat WRITE command by mapping its action code to one handler, running that handler once
 * and writing any change set it returns to the destination. The constructor casts the command and
 * sets the logical path, then defers both the choice of handler and its run through two lazy
 * values. Execute awaits Result, which triggers both of them. Some handlers build a change set
 * relative to Info.RelativePath and leave the write to ValidateResult. Others do their own work
 * (publish, copy, delete, send a posting) and return a result with no change set. Execute adds the
 * result and traces it, on success and on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Content;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Notifications;
using DORLERIA.Security;
using DORLERIA.Shell.Model;
using DORLERIA.Web.DAV;
using Applications.Chat.Converters;
using Applications.Chat.Data;
using Common;
using Security.Context;

namespace Applications.Chat.Operations.Implementation
{
    partial class ChatWriteOperation: Operations.Abstract.Operation
    {
        /// <summary>
        /// May be null; ValidateAction treats null as "write-default".
        /// </summary>
        public override string ActionCode => Command.Action;

        protected ActionParameters Action => _action.Value;

        protected ChatWriteCommand Command { get; }

        public override string CommandName => "WRITE";

        readonly Lazy<ActionParameters> _action;

        /// <summary>
        /// Caches the task itself, so every await of Result shares one run of the handler.
        /// </summary>
        readonly Lazy<Task<ChatWriteResult>> _result;

        protected Task<ChatWriteResult> Result => _result.Value;

        /// <summary>
        /// Resolved from Collections on every access, not cached.
        /// </summary>
        protected IPostingManager PostingManager => Collections.GetService<IPostingManager>();

        public ChatWriteOperation(OperationContext context): base(context)
        {
            // The cast throws InvalidCastException if the context carries any other command type.
            Command = (ChatWriteCommand)context.Command;
            SetLogicalPath(Command.LogicalPath);
            // Neither lazy runs here; _result depends on _action through the Action property, so
            // both are first evaluated when Execute awaits Result.
            _action = new Lazy<ActionParameters>(ValidateAction);
            _result = new Lazy<Task<ChatWriteResult>>(ValidateResult);
        }

        ActionParameters ValidateAction()
        {
            // Picks the handler by exact string match, e.g. "paste" selects Paste; any unlisted
            // code, even one differing only in case, throws ArgumentException.
            string actionCode = ActionCode ?? "write-default";
            ActionParameters parms = new();
            switch (actionCode)
            {
                case "chat-item":
                    parms.ChangeSetFactory = WritePosting;
                    break;
                case "contact-add":
                    parms.ChangeSetFactory = WriteContact;
                    break;
                case "directory-create":
                    parms.ChangeSetFactory = WriteDirectory;
                    break;
                case "write-default":
                    parms.ChangeSetFactory = WriteContent;
                    break;
                case "message-send":
                    parms.ChangeSetFactory = MessageSend;
                    break;
                case "message-update":
                    parms.ChangeSetFactory = MessageUpdate;
                    break;
                case "delete":
                    parms.ChangeSetFactory = Delete;
                    break;
                case "paste":
                    parms.ChangeSetFactory = Paste;
                    break;
                default:
                    throw new ArgumentException($"E4350-16: CHAT method WRITE action {actionCode.Quote()} was not supported.");
            }
            return parms;
        }

        async Task<ChatWriteResult> ValidateResult()
        {
            ChatWriteResult result = new();
            // Invokes the chosen handler; a null result fails the Check below.
            ActionResult action = await Action.ChangeSetFactory();
            Check(action != null, $"E4603-17: action-result expected.");
            // Destination is always the rooted operation path, whichever handler ran.
            result.Destination = Path.ToRootedPath();
            result.PublicationIdentifier = action.PublicationIdentifier;
            result.NameGenerated = action.NameGenerated;
            result.NameInserted = action.NameInserted;
            ChangeSet cset = action.ChangeSet;
            // Only handlers that return a change set reach this write. The read-only check
            // therefore does not apply to handlers that publish, copy, delete or post on their
            // own.
            if (cset != null)
            {
                if (Info.IsReadOnly)
                {
                    throw new ApplicationException($"E4956-02: destination is not writable.");
                }
                // Keeps the value returned by the write so that the trace shows what was actually
                // written.
                cset = Info.Projector.IO.Write(cset);
                Trace(Verbose, $"M4349-06: CHAT item WRITE {Path.ToRootedPath().Quote()}:", [Command.ToDebugString(), cset.ToDebugString(), cset.ToXml()]);
            }
            return result;
        }

        public override async Task Execute()
        {
            Exception error = null;
            try
            {
                // First access to Result runs ValidateAction and the handler, so an unsupported
                // action code surfaces here as an exception.
                AddResult(await Result);
            }
            catch (Exception e)
            {
                error = e;
                // Records the error so the finally block can trace it, then rethrows with the
                // original stack trace.
                throw e.PreserveStackTrace();
            }
            finally
            {
                if (ShouldTrace(error)) TraceResult(Command, error, "M4403-61");
            }
        }

        /// <summary>
        /// Returns its argument unchanged so the call can be used inline; it only throws when the
        /// object is read-only.
        /// </summary>
        protected IAONDAVObject CheckWritable(IAONDAVObject argument)
        {
            if (argument.IsReadOnly)
            {
                throw new ApplicationException($"E4439-12: destination {argument.Path.ToRootedPath().Quote()} is not writable.");
            }
            return argument;
        }

        async Task<ActionResult> WriteContact()
        {
            ChangeSet cset;
            // Command.Argument is parsed as the path of the contact's manifest entry.
            PathElements epath = PathBuilder.Parse(Command.Argument);
            Applications.Chat.Manifest.PresentationModel model = Applications.Chat.Manifest.PresentationFactory.GetModel(await ManifestCache.GetEntry(epath));
            (ChangeSet data, ISecurityContext cert) = await ContactLoad(model);
            // ContactLoad has already nested the elements under the certificate user name; this
            // adds the relative path in front. E.g. RelativePath ["contacts"] and user "u1" give
            // contacts/u1/...
            cset = data.PrependPath(Info.RelativePath);
            return new ActionResult(cset) { NameInserted = cert.UserName };
        }

        Task<ActionResult> WriteContent()
        {
            // The last path element becomes the file name, so an empty path has nothing to name
            // the file.
            if (Info.RelativePath == null || Info.RelativePath.Length == 0)
            {
                throw new ArgumentException("E4605-07: non-empty path expected.");
            }
            ChangeSet cset;
            string[] rpath = Info.RelativePath;
            int size = rpath.Length;
            // E.g. RelativePath ["docs","notes.txt"] yields file "notes.txt" nested under
            // ["docs"]; a single-element path needs no prefix.
            Change file = CreateAdHocFile(rpath.Last(), Command.Content);
            cset = ChangeSetFactory.CreateChangeSet().WithElement(file);
            if (1 < size)
            {
                cset = cset.PrependPath(rpath.Take(size - 1));
            }
            return Task.FromResult(new ActionResult(cset));
        }

        Task<ActionResult> WriteDirectory()
        {
            // Command.Argument names the new directory, which is nested under the relative path.
            Change ch = ChangeSetFactory.Directory(Command.Argument);
            ch = ch.PrependPath(Info.RelativePath);
            return Task.FromResult(new ActionResult(ChangeSetFactory.CreateChangeSet().WithElement(ch)));
        }

        async Task<ActionResult> MessageSend()
        {
            // AccessControl doubles as the recipient list and is mandatory.
            if (Command.AccessControl is not {} recipients)
            {
                throw new ArgumentException("E4605-08: message recipients required.");
            }
            PublishInstruction publish = new()
            {
                Kind = ManifestKind.Message,
                MessageIntent = Command.MessageIntent,
            };
            publish.Participants.WithGroup(ConvertToSharingGroup(recipients));
            publish.DisplayName = Command.DisplayName;
            publish.References = Command.References;
            // METHOD CREATE
            if (!Info.IsExisting)
            {
                Info.Projector?.CreateDirectory(Info.RelativePath.ToPath());
            }
            // A null projector is rejected here, after the create step above has skipped it.
            if (Info.Projector == null)
            {
                throw new InvalidOperationException($"E4974-01: message path {Info.Path.ToRootedPath().Quote()} projector unavailable.");
            }
            // MAIN TEXT CONTENT
            if (Command.Content is {} bodytext)
            {
                // The body is written straight away, not through ValidateResult, and the publish
                // instruction refers to it by its relative name.
                ChangeSet cset = ChangeSetFactory.CreateChangeSet().WithElement(CreateAdHocFile("body.html", bodytext));
                cset = cset.PrependPath(Info.RelativePath);
                Info.Projector.IO.Write(cset);
                publish.MainContentURI = "body.html";
            }
            // INCLUDED ATTACHMENTS
            // ADHOC IN MESSAGE OR URI OF FILE UPLOAD RESULT
            if (Command.Attachments is {} attachments)
            {
                // Each attachment is written before publishing. An unsupported type throws after
                // earlier attachments have already been written.
                foreach (var attachment in attachments)
                {
                    switch (attachment)
                    {
                        case MessageAttachment inline:
                            {
                                // Inline attachments become new files under the message directory,
                                // built from their text content.
                                ChangeSet cset = CreateAdHocChangeSet(Info.RelativePath, inline.FileName, inline.Content);
                                Info.Projector.IO.Write(cset);
                                publish.WithIncludeFile(inline.FileName);
                                break;
                            }
                        case FileUploadResult upload:
                            {
                                (ChangeSet cset, string fname) = GetIncludeChangeSet(Info.RelativePath, upload.WorkspaceURI);
                                // Traced unconditionally, not gated on Verbose.
                                Trace(true, $"M4626-14: attachment {fname.Quote()} from file upload:", [cset.ToDebugString()]);
                                // Upload attachments reuse the existing workspace entry, re-rooted
                                // under the message path.
                                cset = Info.Projector.IO.Write(cset);
                                publish.WithIncludeFile(fname);
                                break;
                            }
                        default:
                            throw new NotSupportedException($"E4626-12: attachment [{attachment}] was not supported.");
                    }
                }
            }

            publish.WorkingDirectory = new PathSpecModel(Path);
            await publish.ExecuteAsync(this);
            ActionResult result = new();
            result.PublicationIdentifier = publish.PublicationIdentifier;
            // The notification runs on a separate task that is not awaited, so the method returns
            // without waiting for it. The result carries no change set, so ValidateResult writes
            // nothing more.
            Task.Factory.StartNew(() => NotificationDispatcher.Raise("chat:notification:MessagePublished", result.PublicationIdentifier));
            return result;
        }

        async Task<ActionResult> Paste()
        {
            ActionResult result = new();
            // Both a null URIs collection and a null Items list are rejected.
            if (Command.URIs?.Items is not {} paths)
            {
                throw new ArgumentException("E5158-14: URI arguments missing.");
            }
            // Every listed URI is copied into the operation path.
            List<string> sources = paths.Select(u => u.URI).ToList();
            CopyInstruction copy = new();
            copy.Sources.AddRange(sources.Select(u => new PathSpecModel(u)));
            copy.Destination = new PathSpecModel(Path);
            await copy.ExecuteAsync(this);
            return result;
        }

        async Task<ActionResult> Delete()
        {
            // Deletes the operation path itself; the empty result leaves nothing for
            // ValidateResult to write.
            DeleteInstruction delete = new()
            {
                RecallIf = true,
                Path = PathSpecModel.FromPath(Path),
            };
            await delete.ExecuteAsync(this);
            return new();
        }
        
        async Task<ActionResult> WritePosting()
        {
            // The generator builds the posting change set from content, attachments and posting
            // permissions.
            var generator = new ChatItemGenerator(Collections).WithContent(Command.Content)
                .WithAttachments(Command.Attachments).WithPermissions(Command.PostingPermissions);
            // manifest information
            var open = Collections.OpenCollection(Path, true);
            // relpath is the part of Path below the collection's presentation path. E.g. Path
            // ["c","conv","item"] with a two-element presentation path gives ["item"].
            var relpath = Path.Skip(open.PresentationPath.Length).ToArray();
            IPublicationManifest smanifest = (await ManifestCache.GetEntry(open.PresentationPath)).Manifest;
            // Without a collection manifest the kind defaults to 0, which leads to a sent posting.
            ManifestKind skind = smanifest?.Template ?? 0;
            // At the presentation root the collection manifest is used; deeper paths await the
            // Manifest property instead.
            IPublicationManifest manifest = relpath.Length == 0
                ? smanifest
                : (await Manifest).Manifest;
            // The item is written locally only at the root of a chat conversation; anywhere else,
            // or under any other kind, it is sent as a posting.
            bool sendposting = skind != ManifestKind.ChatConversation || relpath.Length > 0;
            // The item name goes into the change set only for the local write.
            generator.IncludeItemName = !sendposting;
            ChangeSet cset = generator.ChangeSet;
            ActionResult result;
            if (sendposting)
            {
                await PostingPublish(manifest, smanifest, cset);
                result = new();
            }
            else
            {
                // The local branch checks writability and returns the change set for
                // ValidateResult to write, reporting the generated item name.
                IAONDAVObject info = CheckWritable(Info);
                cset = cset.PrependPath(info.RelativePath);
                result = new(cset);
                result.NameGenerated = generator.ItemName;
            }
            return result;
        }

        async Task PostingPublish(IPublicationManifest manifest, IPublicationManifest smanifest, ChangeSet cset)
        {
            Check(manifest != null, null);
            // A posting must refer to a publication, so an empty identifier is rejected.
            if (string.IsNullOrEmpty(manifest.PublicationIdentifier))
            {
                throw new ArgumentException($"E4972-04: comment-on URI required.");
            }
            DORLERIA.Messages.Data.PostingParameters postparm = new()
            {
                DisplayName = Command.DisplayName,
                ContextPublicationIdentifier = smanifest?.PublicationIdentifier,
            };
            // The collection manifest supplies the context identifier and repositories; both are
            // null when it is missing.
            await PostingManager.SendPosting(manifest, cset, Security, postparm, smanifest?.Repositories);
        }

        async Task<(ChangeSet data, ISecurityContext cert)> ContactLoad(Applications.Chat.Manifest.PresentationModel model)
        {
            Trace(Verbose, $"M4496-22: CHAT contact LOAD original:", [model.Self.ToDebugString()]);
            // The certificate is loaded from the model's cache entry, and its user name becomes
            // the path under which the contact's elements are placed.
            ISecurityContext cert = await DORLERIACertificateLoader.LoadCertificate(Collections, model.CacheEntry);
            ChangeSet cset = ChangeSetFactory.CreateChangeSet().WithElements(model.Self.Elements).PrependPath(PathBuilder.Parse(cert.UserName));
            Trace(Verbose, $"M4497-05: CHAT contact to inventory:", [cset.ToDebugString()]);
            return (cset, cert);
        }

        static Change CreateAdHocFile(string name, string textcontent)
        {
            // The text is UTF-8 encoded into an in-memory stream that backs the file content.
            IStreamContent streamcontent = new AdHocStreamContent(new System.IO.MemoryStream(textcontent.ToUTF8()), true);
            return ChangeSetFactory.File(name, streamcontent);
        }

        static ChangeSet CreateAdHocChangeSet(string[] rpath, string filename, string content)
        {
            ChangeSet cset = ChangeSetFactory.CreateChangeSet().WithElement(CreateAdHocFile(filename, content));
            cset = cset.PrependPath(rpath);
            return cset;
        }

        (ChangeSet cset, string fname) GetIncludeChangeSet(string[] rpath, string wsuri)
        {
            // Looks up the workspace entry for the uploaded URI; only user-visible entries are
            // accepted, anything else throws FileNotFoundException.
            Change wschange = Collections.GetStats(wsuri);
            ChangeSet cset;
            string fname;
            if (wschange.IsUserVisible())
            {
                // The attachment keeps the workspace entry's own name, which is also what publish
                // includes.
                fname = wschange.Name;
                cset = ChangeSetFactory.CreateChangeSet().WithElement(wschange).PrependPath(rpath);
            }
            else
            {
                throw new System.IO.FileNotFoundException($"E4626-13: include source {wsuri.Quote()} was not found.");
            }
            return (cset, fname);
        }

        /// <summary>
        /// Carries a handler's outcome to ValidateResult. ChangeSet can only be set through the
        /// constructor, and when it is null nothing is written.
        /// </summary>
        protected class ActionResult
        {
            public ActionResult() { }
            public ActionResult(ChangeSet cset)
            {
                ChangeSet = cset;
            }
            public string PublicationIdentifier { get; set; }
            public ChangeSet ChangeSet { get; }
            public string NameGenerated { get; set; }
            public string NameInserted { get; set; }
        }

        /// <summary>
        /// Holds the handler selected by ValidateAction; it is invoked once by ValidateResult.
        /// </summary>
        protected class ActionParameters
        {
            public Func<Task<ActionResult>> ChangeSetFactory;
        }
    }
}
