/*
 * Decides which chat commands a menu offers for an item and turns them into a single
 * ActionCommandIDList. GetActions(presentation) derives a ChatItemMenuFlags value from the
 * presentation, its manifest entry and an optional Change, and lets the caller adjust it. It then
 * tests every entry of a lazily built table of per-command predicates and groups against those
 * flags. Matching commands are bucketed by group, the buckets are ordered by priority with
 * Separator entries between them, and the ids are turned into strings. GetActions4976 builds a
 * list from the same flags through explicit branching instead of the table, and another overload
 * passes a caller's list through unchanged.
 */
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using Common;
using Common.Collections;
using Applications.Chat.Data;
using Applications.Chat.Manifest.Presentations;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Applications.Chat.Converters
{
    public class ChatMenuFactory
    {
        /// <summary>
        /// Reading this forces _descriptors, so the table is built on the first menu request rather
        /// than when the type loads, and every later call sees the same instance.
        /// </summary>
        private static IReadOnlyDictionary<ChatCommandID, MenuCommand> Descriptors => _descriptors.Value;

        #region [ MenuCommands ]

        /// <summary>
        /// Groups are compared by reference, because this class does not override Equals or
        /// GetHashCode, so two instances with the same Priority still form separate buckets in
        /// GetActions.
        /// </summary>
        private class MenuGroup
        {
            public MenuGroup(int priority)
            {
                Priority = priority;
            }

            public int Priority { get; }
        }

        /// <summary>
        /// Pairs a command id with the predicate that decides whether it appears and the bucket it
        /// is listed in; WithGroup changes and returns the same instance so it can be chained right
        /// after construction.
        /// </summary>
        private class MenuCommand
        {
            public MenuCommand(ChatCommandID id, Func<ChatItemMenuFlags, bool> condition)
            {
                CommandID = id;
                Condition = condition;
                // Reads the static DefaultGroup, which type initialization has already assigned by
                // the time the lazy table builds any command.
                Group = DefaultGroup;
            }

            public ChatCommandID CommandID { get; }

            public Func<ChatItemMenuFlags, bool> Condition { get; }

            public MenuGroup Group { get; private set; }

            public MenuCommand WithGroup(MenuGroup group)
            {
                Group = group;
                return this;
            }
        }

        #endregion

        /// <summary>
        /// A lower Priority sorts earlier in the menu. CreateGroup and ListingGroup both have 40
        /// but are distinct objects, so a menu with commands in both shows two buckets with a
        /// Separator between them; because OrderBy is stable, their order follows which group's
        /// first command is met first while enumerating Descriptors.
        /// </summary>
        private static readonly MenuGroup FirstGroup = new MenuGroup(1);
        private static readonly MenuGroup CreateGroup = new MenuGroup(40);
        private static readonly MenuGroup ListingGroup = new MenuGroup(40);
        private static readonly MenuGroup DefaultGroup = new MenuGroup(50);
        private static readonly MenuGroup MiscellaneousGroup = new MenuGroup(60);
        private static readonly MenuGroup DeleteGroup = new MenuGroup(90);
        private static readonly MenuGroup LastGroup = new MenuGroup(99);

        /// <summary>
        /// Lazy in its default thread-safety mode runs ValidateDescriptors at most once, even under
        /// concurrent first access; if the factory throws, the exception is cached and rethrown on
        /// every later access.
        /// </summary>
        private static readonly Lazy<IReadOnlyDictionary<ChatCommandID, MenuCommand>> _descriptors =
            new(ValidateDescriptors);

        /// <summary>
        /// Walks every ChatCommandID value and registers a predicate and group for those the switch
        /// names. Values that fall through the switch, such as Developer, Dashboard, Refresh or
        /// PublicationReward, get no entry and so can never appear in a menu built by
        /// GetActions(flags); Unspecified and Separator are skipped explicitly. Because AddCommand
        /// uses Dictionary.Add, an id reached twice throws ArgumentException, which the Lazy then
        /// rethrows on each access.
        /// </summary>
        private static IReadOnlyDictionary<ChatCommandID, MenuCommand> ValidateDescriptors()
        {
            var result = new Dictionary<ChatCommandID, MenuCommand>();
            foreach (ChatCommandID cmdid in Enum.GetValues(typeof(ChatCommandID)))
            {
                switch (cmdid)
                {
                    case ChatCommandID.MountTableListing:
                        // Workspace-only commands like this one rely on isworkspace, which
                        // GetItemMenuFlags sets when the entry path is empty.
                        AddCommand(result, cmdid, f => f.isworkspace, FirstGroup);
                        break;

                    case ChatCommandID.Logout:
                        AddCommand(result, cmdid, f => f.isworkspace, LastGroup);
                        break;

                    case ChatCommandID.ItemDelete:
                        AddCommand(result, cmdid, f => f.candelete, DeleteGroup);
                        break;

                    case ChatCommandID.ItemView:
                        // A child that is a voucher transaction or an account is shown only when
                        // canview is set; for example, a child account (ischild and isaccount)
                        // fails the first clause, and AccountView below matches it instead.
                        AddCommand(result, cmdid, f => ((f.ischild && !f.isvouchertransaction && !f.isaccount) || f.canview), FirstGroup);
                        break;
                        
                    case ChatCommandID.ItemCopy:
                        AddCommand(result, cmdid, f => !f.iscontact && f.ischild);
                        break;

                    case ChatCommandID.ItemRename:
                        AddCommand(result, cmdid, f => !f.isreadonly && !f.iscontact && f.ischild);
                        break;
                    
                    case ChatCommandID.ItemProperties:
                        // ItemProperties sits in LastGroup (99), so whenever it matches it is the
                        // final entry of the menu.
                        AddCommand(result, cmdid, f => f.ischild || f.iscontainer || f.iscontact || f.ischatitem || f.ismountrecord, LastGroup);
                        break;
                    
                    case ChatCommandID.PrincipalListing:
                        AddCommand(result, cmdid, f => f.isworkspace, ListingGroup);
                        break;

                    case ChatCommandID.DirectoryCreate:
                        AddCommand(result, cmdid, f => f.iscontainer && !f.isreadonly && !f.isconversation, CreateGroup);
                        break;

                    case ChatCommandID.Upload:
                        AddCommand(result, cmdid, f => f.iscontainer && !f.isreadonly);
                        break;

                    case ChatCommandID.CredentialExport:
                        AddCommand(result, cmdid, f => f.iscredential, MiscellaneousGroup);
                        break;

                    case ChatCommandID.CredentialImport:
                        AddCommand(result, cmdid, f => f.isworkspace, MiscellaneousGroup);
                        break;

                    case ChatCommandID.UriInspect:
                        AddCommand(result, cmdid, f => f.isworkspace, MiscellaneousGroup);
                        break;

                    case ChatCommandID.ContactAdd:
                        // The workspace always offers adding a contact; anywhere else only an item
                        // that is both a search result and a contact does.
                        AddCommand(result, cmdid, f => f.isworkspace || (f.issearchresult && f.iscontact));
                        break;

                    case ChatCommandID.ContactPublish:
                        AddCommand(result, cmdid, f => f.iscredential);
                        break;

                    case ChatCommandID.ContactListing:
                        AddCommand(result, cmdid, f => f.isworkspace, ListingGroup);
                        break;

                    case ChatCommandID.ContactRemove:
                        AddCommand(result, cmdid, f => f.iscontact && !f.isreadonly, DeleteGroup);
                        break;

                    case ChatCommandID.ContactExport:
                        AddCommand(result, cmdid, f => f.iscontact, MiscellaneousGroup);
                        break;
                    
                    case ChatCommandID.ConversationOpen:
                        AddCommand(result, cmdid, f => f.iscontact);
                        break;

                    case ChatCommandID.CollectionCreate:
                        AddCommand(result, cmdid, f => f.isworkspace);
                        break; 

                    case ChatCommandID.CollectionMount:
                        // Matches invitations, root items and anything flagged canmount; isroot is
                        // only set when a Change is supplied.
                        AddCommand(result, cmdid, f => f.issharinginvitation || f.isroot || f.canmount);
                        break;

                    case ChatCommandID.CollectionUnMount:
                        // CollectionUnMount and CollectionRemove share the same predicate and
                        // group, so they always appear together in the delete bucket.
                        AddCommand(result, cmdid, f => f.ismounted, DeleteGroup);
                        break;

                    case ChatCommandID.CollectionRemove:
                        AddCommand(result, cmdid, f => f.ismounted, DeleteGroup);
                        break;

                    case ChatCommandID.MessageListing:
                        AddCommand(result, cmdid, f => f.isworkspace, ListingGroup);
                        break;

                    case ChatCommandID.MessageSend:
                        AddCommand(result, cmdid, f => f.isworkspace || f.iscontact, CreateGroup);
                        break;

                    case ChatCommandID.MessageReply:
                        AddCommand(result, cmdid, f => f.ismessagereceived, CreateGroup);
                        break;

                    case ChatCommandID.MessageForward:
                        AddCommand(result, cmdid, f => f.ismessage, CreateGroup);
                        break;
                        
                    case ChatCommandID.MessageDelete:
                        AddCommand(result, cmdid, f => f.ismessage, CreateGroup);
                        break;

                    case ChatCommandID.PostingCreate:
                        // PostingCreate matches the workspace, a conversation, or a publication
                        // whose flags allow comments.
                        AddCommand(result, cmdid, f => (f.isworkspace || f.isconversation || f.cancomment), CreateGroup);
                        break;

                    case ChatCommandID.PostingListing:
                        AddCommand(result, cmdid, f => f.cancomment);
                        break;

                    case ChatCommandID.PostingDelete:
                        AddCommand(result, cmdid, f => f.isposting && f.isowner, DeleteGroup);
                        break;

                    case ChatCommandID.PostingHonorate:
                        AddCommand(result, cmdid, f => f.canhonorate);
                        break;

                    case ChatCommandID.RepositoryConnect:
                        AddCommand(result, cmdid, f => f.isworkspace);
                        break;
                        
                    case ChatCommandID.RepositoryListing:
                        AddCommand(result, cmdid, f => f.isworkspace, ListingGroup);
                        break;

                    case ChatCommandID.AccountView:
                        // A child account is routed here rather than to ItemView, whose first
                        // clause excludes accounts.
                        AddCommand(result, cmdid, f => f.isaccount && f.ischild, FirstGroup);
                        break;

                    case ChatCommandID.AccountListing:
                        AddCommand(result, cmdid, f => f.isworkspace, ListingGroup);
                        break;

                    case ChatCommandID.AccountTransfer:
                        // A contact alone is enough, so every contact menu offers AccountTransfer
                        // in the default bucket.
                        AddCommand(result, cmdid, f => f.isaccount || f.isvouchertransfer || f.iscontact);
                        break;

                    case ChatCommandID.AccountReceive:
                        AddCommand(result, cmdid, f => f.isaccount || f.iscointransfer);
                        break;
                        
                    case ChatCommandID.AccountTransferRevert:
                        // iscoininflight is not set by GetItemMenuFlags, so this command appears
                        // only when a flags filter or a direct flags caller sets it.
                        AddCommand(result, cmdid, f => f.iscoininflight);
                        break;

                    case ChatCommandID.Unspecified:
                    case ChatCommandID.Separator:
                        // not applicable
                        break;
                }
            }
            
            return result;
        }

        /// <summary>
        /// A null group falls back to DefaultGroup, the same default the MenuCommand constructor
        /// already assigns, so every registered command ends up with a non-null group.
        /// </summary>
        private static void AddCommand(
            Dictionary<ChatCommandID, MenuCommand> result,
            ChatCommandID id,
            Func<ChatItemMenuFlags, bool> condition,
            MenuGroup? group = null)
        {
            group ??= DefaultGroup;
            result.Add(
                key: id,
                value: new MenuCommand(id, condition).WithGroup(group));
        }

        /// <summary>
        /// Evaluated again on every access, so a trace setting changed at runtime applies to the
        /// next flags computation.
        /// </summary>
        private static bool Verbose =>
            ClassTrace.IsTraceEnabled(typeof(ChatMenuFactory));

        // Return a set of command items, which can be applied to an dialog action sheet.
        public static IEnumerable<object> GetActions(IPresentation presentation,
                                                     bool ischild = false,
                                                     Change? change = null,
                                                     Func<ChatItemMenuFlags, ChatItemMenuFlags>? flagsfilter = null)
        {
            var flags = GetItemMenuFlags(presentation, ischild, change);
            // The filter receives the derived flags and its return value replaces them, so callers
            // can force or clear individual flags before matching; for example, clearing
            // iscontainer hides Upload and DirectoryCreate, which both require it.
            if (flagsfilter != null)
            {
                flags = flagsfilter.Invoke(flags);
            }

            // The target is an iterator, so neither the table lookup nor the matching runs until
            // the caller enumerates the result.
            return GetActions(flags);
        }

        /// <summary>
        /// Yields exactly one ActionCommandIDList. Worked example with only iscontact set:
        /// MessageSend (CreateGroup, 40), ConversationOpen and AccountTransfer (DefaultGroup, 50),
        /// ContactExport (60), ContactRemove (90) and ItemProperties (99) match. This gives
        /// MessageSend, Separator, the two default commands, Separator, ContactExport, Separator,
        /// ContactRemove, Separator, ItemProperties.
        /// </summary>
        public static IEnumerable<object> GetActions(ChatItemMenuFlags flags)
        {
            // Gather set of menu items and order them.
            var menuitems = new List<MenuCommand>();
            foreach (var kvp in Descriptors)
            {
                if (kvp.Value.Condition(flags))
                {
                    menuitems.Add(kvp.Value);
                }
            }

            // GroupBy keeps groups in order of first appearance and keeps command order inside
            // each group, so within a bucket the commands follow the enumeration order of
            // Descriptors.
            var sets = menuitems.GroupBy(c => c.Group);
            var list = new List<ChatCommandID>();
            foreach (var g in sets.OrderBy(e => e.Key.Priority))
            {
                // Separators go only between buckets: none before the first or after the last, and
                // no match at all yields an empty list.
                if (0 < list.Count)
                {
                    list.Add(ChatCommandID.Separator);
                }
                
                list.AddRange(g.Select(f => f.CommandID));
            }
            
            yield return CreateActionCommandIDList(list);
        }

        /// <summary>
        /// Chooses commands from the same flags with explicit rules instead of the table. It adds
        /// no separators and can name ids the table never registers, such as Developer, Dashboard,
        /// Refresh, AccountTransferRedo and CopyToClipboard. A workspace gets a fixed list and
        /// skips every other check; otherwise each matching clause appends in source order. If no
        /// clause matches, the single yielded list is empty.
        /// </summary>
        public static IEnumerable<object> GetActions4976(ChatItemMenuFlags flags)
        {
            // Check for reasons to invoke individuals menu items.
            // If none of the clauses following matches, return an empty command item set.
            var list = new OrderedSet<ChatCommandID>();
            if (flags.isworkspace)
            {
                list.Add(ChatCommandID.Developer);
                list.Add(ChatCommandID.CollectionCreate);
                list.Add(ChatCommandID.CollectionMount);
                list.Add(ChatCommandID.RepositoryListing);
                list.Add(ChatCommandID.RepositoryConnect);
                list.Add(ChatCommandID.ContactListing);
                list.Add(ChatCommandID.ContactAdd);
                list.Add(ChatCommandID.MountTableListing);
                list.Add(ChatCommandID.PostingCreate);
                list.Add(ChatCommandID.MessageListing);
                list.Add(ChatCommandID.AccountListing);
                list.Add(ChatCommandID.PrincipalListing);
                list.Add(ChatCommandID.Dashboard);
            }
            else
            {
                if (flags.isconversation)
                {
                    list.Add(ChatCommandID.PostingCreate);
                }

                // Mirrors the table's ContactAdd rule outside the workspace: only a contact that
                // is also a search result.
                if (flags.issearchresult && flags.iscontact)
                {
                    list.Add(ChatCommandID.ContactAdd);
                }

                if (flags.iscontact)
                {
                    list.Add(ChatCommandID.ConversationOpen);
                    list.Add(ChatCommandID.MessageSend);
                    list.Add(ChatCommandID.ItemProperties);
                }

                if (flags.iscredential)
                {
                    list.Add(ChatCommandID.CredentialExport);
                    list.Add(ChatCommandID.ContactPublish);
                }

                if (flags.ischild)
                {
                    list.Add(ChatCommandID.ItemView);
                    // ItemDelete is offered only to children, and among those only to ones flagged
                    // candelete.
                    if (flags.candelete)
                    {
                        list.Add(ChatCommandID.ItemDelete);
                    }
                }

                // A contact that is also a child or container reaches ItemProperties here as well
                // as above, and CollectionMount can likewise be added by both the invitation and
                // root clauses; OrderedSet decides how such repeats are kept.
                if (flags.ischild || flags.iscontainer)
                {
                    list.Add(ChatCommandID.ItemProperties);
                }

                // Received takes precedence: a message flagged both received and sent gets Reply,
                // Forward and Delete, while a sent-only message gets Forward and Delete.
                if (flags.ismessagereceived)
                {
                    list.Add(ChatCommandID.MessageReply);
                    list.Add(ChatCommandID.MessageForward);
                    list.Add(ChatCommandID.MessageDelete);
                }
                else if (flags.ismessagesent)
                {
                    list.Add(ChatCommandID.MessageForward);
                    list.Add(ChatCommandID.MessageDelete);
                }

                if (flags.issharinginvitation)
                {
                    list.Add(ChatCommandID.CollectionMount);
                }

                if (flags.iscointransfer)
                {
                    list.Add(ChatCommandID.AccountReceive);
                }

                if (flags.isroot)
                {
                    list.Add(ChatCommandID.CollectionMount);
                }

                if (flags.iscontainer && !flags.isreadonly)
                {
                    list.Add(ChatCommandID.Upload);
                    list.Add(ChatCommandID.DirectoryCreate);
                }

                if (flags.iscontainer)
                {
                    list.Add(ChatCommandID.Refresh);
                }

                // Only a top-level account also offers AccountListing; Transfer and Receive are
                // added for both top-level and child accounts.
                if (flags.isaccount)
                {
                    if (!flags.ischild)
                    {
                        list.Add(ChatCommandID.AccountListing);
                    }

                    list.Add(ChatCommandID.AccountTransfer);
                    list.Add(ChatCommandID.AccountReceive);
                }

                // A child transfer gets Redo and a top-level one gets Inquiry; if coins are in
                // flight, Revert is added, plus CopyToClipboard for a top-level transfer.
                if (flags.isvouchertransfer)
                {
                    if (flags.ischild)
                    {
                        list.Add(ChatCommandID.AccountTransferRedo);
                    }
                    else
                    {
                        list.Add(ChatCommandID.AccountTransferInquiry);
                    }

                    if (flags.iscoininflight)
                    {
                        list.Add(ChatCommandID.AccountTransferRevert);
                        if (!flags.ischild)
                        {
                            list.Add(ChatCommandID.CopyToClipboard);
                        }
                    }
                }

                if (flags.cancomment)
                {
                    list.Add(ChatCommandID.PostingListing);
                    list.Add(ChatCommandID.PostingCreate);
                }

                if (flags.canreward)
                {
                    list.Add(ChatCommandID.PublicationReward);
                }

                if (flags.isposting && flags.isowner)
                {
                    list.Add(ChatCommandID.PostingDelete);
                }
            }

            yield return CreateActionCommandIDList(list);
        }

        // Create the menu from a given set of commands.
        public static IEnumerable<object> GetActions(IEnumerable<ChatCommandID> commands)
        {
            // The caller's order and any Separator entries are kept as given, and each Separator
            // becomes "-".
            yield return CreateActionCommandIDList(commands);
        }

        // Construct a command item.
        private static object CreateActionCommand(ChatCommandID cmdid)
        {
            // Builds the command object for a single id through ChatActionCommandFactory, passing
            // null as its second argument.
            return ChatActionCommandFactory.CreateActionCommand(cmdid, null);
        }

        private static ActionCommandIDList CreateActionCommandIDList(IEnumerable<ChatCommandID> list)
        {
            // Select is lazy, so the ids are converted when ToSeparatorList consumes them; for
            // example, [MessageSend, Separator, ContactExport] maps to "MessageSend", "-",
            // "ContactExport".
            return new ActionCommandIDList{SList = list.Select(ConvertCommandIDToSListItem).ToSeparatorList(" ")};
        }

        private static string ConvertCommandIDToSListItem(ChatCommandID argument)
        {
            // ToString gives the enum member name, so the list carries names, not numeric values.
            return argument switch
            {
                ChatCommandID.Separator => "-",
                _ => argument.ToString()
            };
        }

        /// <summary>
        /// Derives the flags from the presentation's runtime type and kind, its manifest entry and
        /// the optional change. Flags the code here does not assign, such as isaccount, candelete,
        /// canview and ismounted, keep whatever new ChatItemMenuFlags() gives them unless the
        /// caller's filter changes them.
        /// </summary>
        private static ChatItemMenuFlags GetItemMenuFlags(IPresentation presentation, bool ischild, Change? change)
        {
            IManifestEntry item = presentation.Entry;
            ChatItemMenuFlags flags = new ChatItemMenuFlags();
            var kind = item.Manifest?.Template ?? default;
            flags.ischild = ischild;
            flags.issearchresult = item.Source is PublicationCacheManifestSource;
            flags.iscontact = presentation is ContactPresentation;
            flags.iscredential = presentation is CredentialPresentation;
            flags.isconversation = kind == ManifestKind.ChatConversation;
            flags.isowner = presentation.IsPublicationOwner;
            // The workspace is the entry with an empty path, and this one flag turns on most
            // listing and creation commands in the table.
            flags.isworkspace = item.Path.Length == 0;
            flags.isreadonly = presentation.IsReadOnly;
            // Without a change, isroot and iscontainer keep their constructor values, since they
            // can only be read from the change's kind.
            if (change != null)
            {
                flags.isroot = change.Kind == Template.root;
                flags.iscontainer = change.Kind.IsContainer();
            }

            if (presentation is MessagePresentation message)
            {
                flags.ismessage = true;
                // Dispositions other than Sent and Received set neither flag, so MessageReply is
                // not matched, while MessageForward and MessageDelete still match through
                // ismessage.
                switch (message.Disposition)
                {
                    case MessageDisposition.Sent:
                        flags.ismessagesent = true;
                        break;
                    case MessageDisposition.Received:
                        flags.ismessagereceived = true;
                        break;
                }

                // The intent is compared as an exact, case-sensitive string; a missing manifest or
                // property yields null and matches neither case.
                switch (message.Manifest?.GetPropertyText("MessageIntent"))
                {
                    case "CoinTransfer":
                        flags.iscointransfer = true;
                        break;
                    case "SharingInvitation":
                        flags.issharinginvitation = true;
                        break;
                }
            }

            // canreward is read only by GetActions4976; the table registers no reward command.
            if (presentation is PublicationPresentation publication)
            {
                switch (publication.Kind)
                {
                    case ManifestKind.PublicationFrame:
                    case ManifestKind.Posting:
                        flags.canreward = true;
                        break;
                }
            }
            
            // Checked against presentation.Kind separately from the publication test above, so a
            // Posting or PublicationFrame can get canreward from one switch and its comment flags
            // from this one.
            switch (presentation.Kind)
            {
                case ManifestKind.PublicationFrame:
                    flags.cancomment = true;
                    break;
                case ManifestKind.Posting:
                    {
                        flags.isposting = true;
                        // Permissions are a space-separated token list matched exactly:
                        // "honoration comment" sets both canhonorate and cancomment, while a
                        // missing property leaves both at their constructor values.
                        string permissions = presentation.Manifest.GetPropertyText("PostingPermissions");
                        if (permissions != null)
                        {
                            var set = permissions.Split(' ').ToHashSet();
                            flags.canhonorate = set.Contains("honoration");
                            flags.cancomment = set.Contains("comment");
                        }

                        break;
                    }
            }

            // The debug entry records the source type and the final flags only when tracing is
            // enabled for this class.
            if (Verbose)
            {
                Common.Log.Create(LogSeverity.debug)
                    .WithHeader($"M4496-21: CHAT actions for [{presentation}] {presentation.Entry.Path.ToPath()}")
                    .WithFormattedData(new
                    {
                        type = item.Source.GetType().Name,
                        presentation = flags
                    })
                    .Submit();
            }

            return flags;
        }

    }

}
