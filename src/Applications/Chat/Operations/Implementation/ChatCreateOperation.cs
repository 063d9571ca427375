/*
 * Handles a chat CREATE command by working out which collection to create or reuse, where it is
 * mounted, which repository holds it and who may access it, and then either reports a proposal
 * ("validate") or mounts and possibly publishes it ("mount"). Each input is a Lazy field whose
 * Validate method reads other properties, so values resolve once, on first use, in the order their
 * dependencies demand. Execute first turns the collection-uri argument into a binding, fetching
 * site info for web addresses, and only then dispatches on the action. That binding has to be
 * stored before GivenCollectionURI or Repository is read. Results are passed to AddResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA;
using DORLERIA.Manifest;
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Extensions;
using DORLERIA.Publications;
using DORLERIA.Shell.Model;
using DORLERIA.Validation;
using Applications.Chat.Data;
using Applications.Chat.Operations.Abstract;
using Applications.Chat.Converters;
using Applications.Chat.Services;
using Applications.Chat.Exceptions;
using Applications.Chat.Manifest;
using Common;
using Common.Collections;
using Presentation.PHTML;
using static Common.NameValidation;

namespace Applications.Chat.Operations.Implementation
{
	/// <summary>
	/// M4948: Ad–hoc operation asynchronously creates a new collection.
	/// </summary>
	internal class ChatCreateOperation : Operation
	{
		#region nested

		/// <summary>
		/// Carries the collection URI and repository locations read from the collection-uri
		/// argument; Repositories stays null unless a site supplied a repository list.
		/// </summary>
		class CollectionBinding
		{
			public string CollectionURI;
			public List<string> Repositories;
		}
 
		#endregion

		#region fields

		/// <summary>
		/// Each Lazy runs its Validate method once and caches the value, and with these
		/// constructors a thrown exception is cached as well, so a failed validation fails again on
		/// every later read.
		/// </summary>
		Lazy<string[]> _mountpath;
		Lazy<string> _collectionuri;
		Lazy<IRepositoryLocator> _repository;
		/// <summary>
		/// Caches the Task itself, so the status lookup starts once and every later await shares
		/// its result.
		/// </summary>
		Lazy<Task<CollectionStatus>> _statusinfo;
		Lazy<ICollectionManagerEntry> _existingmount;
		Lazy<PublicationProperties> _properties;
		Lazy<ManifestKind> _collectiontemplate;
		Lazy<string> _presentationdirectory;
		Lazy<string[]> _participantnames;
		Lazy<string> _givencolluri;
		Lazy<string> _displayname;
		Lazy<string> _logicalname;
		Lazy<string> _action;

		/// <summary>
		/// Stays null until Execute sets it; any lazy value that reads it before then resolves as
		/// if no URI or repository had been given, and keeps that value.
		/// </summary>
		CollectionBinding _colluriarg;

		#endregion

		#region construction

		public ChatCreateOperation(OperationContext context)
			: base(context)
		{
			// The cast throws InvalidCastException if the context carries a different command
			// type.
			Command = (ChatCreateCommand)context.Command;

			SetTemplate(Command.CollectionTemplate);
			SetLogicalPath(Command.LogicalPath);

			// Only the factories are wired here, so no validation runs until Execute first reads a
			// property.
			_collectionuri = new Lazy<string>(ValidateCollectionURI);
			_mountpath = new Lazy<string[]>(ValidateMountPath);
			_statusinfo = new Lazy<Task<CollectionStatus>>(ValidateStatusInfo);
			_presentationdirectory = new Lazy<string>(ValidatePresentationDirectory);
			_existingmount = new Lazy<ICollectionManagerEntry>(ValidateExistingMount);
			_properties = new Lazy<PublicationProperties>(ValidatePublicationProperties);
			_collectiontemplate = new Lazy<ManifestKind>(ValidateCollectionTemplate);
			_participantnames = new Lazy<string[]>(ValidateParticipantNames);
			_repository = new Lazy<IRepositoryLocator>(ValidateRepository);
			_givencolluri = new Lazy<string>(ValidateGivenCollectionURI);
			_logicalname = new Lazy<string>(ValidateLogicalName);
			_displayname = new Lazy<string>(ValidateDisplayName);
			_action = new Lazy<string>(ValidateAction);
		}

		#endregion

		#region properties

		public override string ActionCode => _action.Value;

		/// <summary>
		/// Falls back to "anonymous" when there is no security context or user name; this name
		/// becomes the first participant and is the ACL entry promoted to owner.
		/// </summary>
		protected string Author => Security?.UserName ?? "anonymous";

		protected string CollectionURI => _collectionuri.Value;

		protected string GivenCollectionURI => _givencolluri.Value;

		/// <summary>
		/// Gets CHAT command that was supplied.
		/// </summary>
		public ChatCreateCommand Command { get; }

		public override string CommandName => "CREATE";

		protected bool CreateIf => Command.CreateIf;

		protected string DisplayName => _displayname.Value;

		protected ICollectionManagerEntry ExistingMount => _existingmount.Value;

		/// <summary>
		/// Editing is simply having a logical path, so a given path is used verbatim as the mount
		/// path.
		/// </summary>
		protected bool IsEditing => IsLogicalPathSpecified;

		protected bool IsLogicalPathSpecified => Path.Length > 0;

		protected string LogicalName => _logicalname.Value;

		protected string PresentationDirectory => _presentationdirectory.Value;

		protected ManifestKind CollectionTemplate => _collectiontemplate.Value;

		protected string[] MountPath => _mountpath.Value;

		protected string[] ParticipantNames => _participantnames.Value;

		protected PublicationProperties Properties => _properties.Value;

		/// <summary>
		/// Gets master repository locator which was validated or default or null.
		/// </summary>
		public IRepositoryLocator Repository => _repository.Value;

		protected Task<CollectionStatus> StatusInfo => _statusinfo.Value;

		protected bool UpdatePublication => Command.UpdatePublication;

		#endregion

		#region utility

		string ValidateAction()
		{
			// A missing action means "validate". Lower-casing lets "MOUNT" match the "mount" case
			// in Execute.
			return (Command.Action ?? "validate").ToLower();
		}

		string ValidateGivenCollectionURI()
		{
			var arg = _colluriarg?.CollectionURI;
			// With throwOnFail a malformed URI raises instead of yielding null; null here means no
			// collection-uri was given or resolved.
			var uri = CollectionUriValidator.ValidateCollectionURI(arg, throwOnFail: true);
			if (uri != null)
				Trace(ShowValidation, $"M4948-03: using given collection-uri {uri.Quote()}.");
			return uri;
		}

		/// <summary>
		/// Gets and validates any mandatory publication properties.
		/// </summary>
		PublicationProperties ValidatePublicationProperties()
		{
			// The command's explicit template and raw collection-uri override the ones in the
			// properties, but only when they are non-null.
			var value = Command.Properties ?? new PublicationProperties();
			value.Kind = Command.CollectionTemplate ?? value.Kind;
			value.CollectionURI = Command.CollectionURI ?? value.CollectionURI;
			Trace(ShowValidation, $"M4948-02: using publication properties:", value.ToDebugString());
			return value;
		}

		/// <summary>
		/// Gets any manifest of a locally mounted collection.
		/// </summary>
		ICollectionManagerEntry ValidateExistingMount()
		{
			ICollectionManagerEntry entry = null;
			var uri = GivenCollectionURI;
			// A given URI takes precedence, and the logical path is searched only when there is no
			// URI; a path that opens nothing yields null rather than an error.
			if (uri == null)
			{
				if (IsLogicalPathSpecified)
				{
					var found = Collections.OpenCollection(Path, throwOnFail: false);
					if (found != null)
						entry = found;
				}
			}
			else
			{
				var found = Collections.OpenCollectionURI(uri);
				if (found != null)
					entry = found;
			}
			if (entry != null)
				Trace(ShowValidation, $"M4534-13: using existing collection host {entry.FileName.Quote()}.");
			return entry;
		}

		/// <summary>
		/// Gets the validated collection-URI resolved mount, given, or created.
		/// </summary>
		string ValidateCollectionURI()
		{
			// Priority is the existing mount's URI, then the given URI, then a new URI if CreateIf
			// is set, else null. For example, with no mount, no URI, CreateIf set and participants
			// ["alice","bob"] where alice is the user, bob is relevant and a participant-based URI
			// is created.
			string uri, method;
			var given = GivenCollectionURI;
			var entry = ExistingMount;
			if (entry != null)
			{
				uri = entry.CollectionURI;
				method = "existing";
			}
			else if (given != null)
			{
				uri = given;
				method = "given";
			}
			else if (CreateIf)
			{
				uri = ParticipantNames.Any(IsParticipantRelevantForCollectionURI)
					? PublicationOperations.CreateCollectionURI(CollectionTemplate, ParticipantNames)
					: PublicationOperations.CreateCollectionURI();
				method = "created";
			}
			else
			{
				uri = null;
				method = null;
			}
			Trace(ShowValidation, $"M4387-06: using [CollectionURI]: {uri?.Quote() ?? "(unspecified)"} {method}.");
			return uri;
		}

		/// <summary>
		/// Ignores the current UserName and the "public" entry; any other participant makes the
		/// created URI depend on the template and participants.
		/// </summary>
		bool IsParticipantRelevantForCollectionURI(string argument) =>
			argument == UserName ? false :
			argument == "public" ? false :
			true;

		/// <summary>
		/// Gets and validates any explicitly set logical name or
		/// derives a logical name from other hints else null.
		/// </summary>
		string ValidateLogicalName()
		{
			// The first available source wins: explicit name, last path segment, a To20String of
			// the collection URI's SHA-256, then the display name for private folders. For
			// example, path ["chats","team"] gives "team". Any result must pass ValidateFileName
			// or Check fails with E4532-11.
			string name;
			if (Command.LogicalName != null)
				name = Command.LogicalName;
			else if (Path.Length > 0)
				name = Path.Last();
			else if (CollectionURI != null)
				name = CollectionURI.ToSHA256().To20String();
			else if (CollectionTemplate == ManifestKind.PrivateFolder && Command.Properties?.DisplayName != null)
				name = Command.Properties?.DisplayName;
			else
				name = null;
			if (name != null)
				Check(NameValidation.ValidateFileName(name), "E4532-11: logical-name must be a filename.");
			Trace(ShowValidation, $"M4387-05: using [LogicalName] {name?.Quote() ?? "(unavailable)"}.");
			return name;
		}

		/// <summary>
		/// Gets and validates any explicitly set presentation directory part
		/// or derives a presentation directory part from given path else null.
		/// </summary>
		string ValidatePresentationDirectory()
		{
			// Without an explicit value the path minus its last segment is used: ["chats","team"]
			// gives the rooted form of ["chats"], and a single segment gives the rooted form of an
			// empty sequence.
			var path = Path;
			string value;
			if (Command.PresentationDirectory != null)
				value = Command.PresentationDirectory;
			else if (path.Length > 0)
				value = path.Take(path.Length - 1).ToRootedPath();
			else
				value = null;
			Trace(ShowValidation, $"M4387-05: using [PresentationDirectory] {value?.Quote() ?? "(unavailable)"}.");
			return value;
		}

		string[] ValidateMountPath()
		{
			string[] path;
			// Without a logical path, the directory (explicit, then the template's default
			// container, then ".") is joined with LogicalName and parsed. With an unspecified
			// template and name "team" this parses "./team". With neither a path nor a name the
			// result is null.
			if (IsEditing)
				path = Path;
			else if (LogicalName != null)
			{
				var dirpath =
					PresentationDirectory == null
						? CollectionTemplate != ManifestKind.Unspecified
							? CollectionTemplate.GetDefaultContainerPath()
							: "."
					: PresentationDirectory;
				path = PathBuilder.Parse(dirpath + "/" + LogicalName).ToArray();
			}
			else
				path = null;
			Trace(ShowValidation, $"M4387-05: using mount-path {path?.ToRootedPath()?.Quote() ?? "(unavailable)"}.");
			return path;
		}

		/// <summary>
		/// Gets master repository locator by any validated location value.
		/// </summary>
		IRepositoryLocator ValidateRepository()
		{
			IRepositoryLocator repo;
			// The command's explicit location wins over the first repository from site info;
			// otherwise the server default is used, which may be null.
			var location = Command.RepositoryLocation ?? _colluriarg?.Repositories?.FirstOrDefault();
			if (location != null)
				repo = RM.GetRepositoryLocator(location);
			else
				repo = Server.Collections.DefaultRepository;
			if (repo != null)
				Trace(ShowValidation, $"M4942-12: using repository {repo.Location.Quote()}.");
			else
				Trace(ShowValidation, $"M4942-13: no repository specified.");
			return repo;
		}

		async Task<CollectionStatus> ValidateStatusInfo()
		{
			// Reading this forces both CollectionURI and Repository.
			var status = await GetCollectionStatus(CollectionURI, Repository);
			Trace(ShowValidation, $"M4533-13: found [CollectionStatus] state [{status.State}]:", status.ToDebugString());
			return status;
		}

		AccessControlCollection ValidateACL(CollectionStatus sinfo, bool adjustowner = false)
		{
			// Combines the collection's current ACL with the requested one. With adjustowner, only
			// the first entry for Author becomes "owner", and nothing is added if the author is
			// not listed.
			var requested = Command.Properties?.AccessControl;
			var proposed = AccessControlOperations.CombineRequested(sinfo.ACL, requested);
			if (adjustowner)
			{
				var owner = proposed.Entries.Where(e => e.UserName == Author).FirstOrDefault();
				if (owner != null)
					owner.Permission = "owner";
			}
			Trace(ShowValidation, $"M4532-07: using [AccessControl]:", proposed.ToDebugString());
			return proposed;
		}

		ManifestKind ValidateCollectionTemplate()
		{
			// Stays Unspecified without a template. Enum.TryParse is case-sensitive here, so a
			// name that matches no enum member in exact case fails E4531-18.
			var value = ManifestKind.Unspecified;
			if (Template != null)
				Check(Enum.TryParse(Template, out value),
					$"E4531-18: manifest template {Template.Quote()} unsupported.");
			Trace(ShowValidation, $"M4958-21: using collection-template {value}.");
			return value;
		}

		string[] ValidateParticipantNames()
		{
			// OrderedSet drops duplicates and keeps insertion order: author "alice" with ACL
			// entries alice and bob yields ["alice","bob"].
			var participants = new OrderedSet<string>();
			participants.Add(Author);
			if (Properties.AccessControl is AccessControlCollection list &&
				list.Entries is IEnumerable<AccessControlEntry> entries)
			{
				participants.AddRange(entries.Select(e => e.UserName));
			}
			return participants.ToArray();
		}

		string ValidateDisplayName()
		{
			var value = Properties.DisplayName;
			if (value != null)
				Trace(ShowValidation, $"M4958-22: using display-name {value.Quote()}.");
			return value;
		}

		#endregion

		#region methods

		public override async Task Execute()
		{
			Exception error = null;
			Trace(Verbose, $"M4547-03: CHAT operation CREATE ...", Command.ToDebugString());
			// Runs outside the try, so a failure while translating the URI propagates without the
			// result trace in finally.
			_colluriarg = await PreTranslateCollectionURI(Command.CollectionURI);
			try
			{
				switch (ActionCode)
				{
					case "validate":
						await CreateValidate();
						break;
					case "mount":
						await CreateEffectuate();
						break;
					default:
						throw new ArgumentException("E4380-03: CHAT operation CREATE action "
							+ ActionCode.Quote() + " was not supported.");
				}
			}
			catch (Exception e)
			{
				error = e;
				// The error is recorded for the finally block before rethrowing with its original
				// stack trace.
				throw e.PreserveStackTrace();
			}
			finally
			{
				// Runs on success, with error null, and on failure alike; ShouldTrace decides
				// whether to log.
				if (ShouldTrace(error))
					TraceResult(Command, error, "U4945-09", null, LogSeverity.debug);
			}
		}

		async Task<CollectionBinding> PreTranslateCollectionURI(string argument)
		{
			var result = new CollectionBinding();
			var uri = CollectionUriValidator.NormalizeCollectionURI(argument, throwOnFail: true);
			// No argument gives a null scheme and no URI. Http and https pages are resolved
			// through their site info. Any other scheme is used as the normalized string.
			switch (uri?.Scheme)
			{
				case null:
					result.CollectionURI = null;
					break;
				case "http":
				case "https":
					result = await GetCollectionUriFromSiteInfo(uri);
					break;
				default:
					result.CollectionURI = uri.ToString();
					break;
			}
			return result;
		}

		async Task<CollectionBinding> GetCollectionUriFromSiteInfo(Uri uri)
		{
			var result = new CollectionBinding();
			Collections.GetService<IPublicationManager>(out var pmgr);
			var sicache = GetSiteInfoCache(false);
			Trace(true, LogSeverity.highlight, $"M5106-19: acquiring site {uri.ToString().Quote()} info ... ");
			var siteinfo = await sicache.GetSiteInfo(uri);
			Trace(true, LogSeverity.pimp, $"M5106-19: site infos", siteinfo.ToDebugString());
			// The URI and repositories come from site properties; "cfs:repository" is a semicolon
			// list, so "a;b" gives ["a","b"].
			result.CollectionURI = siteinfo.Properties["cfs:collection-uri"];
			var repositorylist = siteinfo.Properties["cfs:repository"];
			if (repositorylist != null && repositorylist.Split(';') is string[] repositories)
			{
				result.Repositories = repositories.ToList();
			}
			return result;
		}

		async Task CreateValidate()
		{
			ChatCreateResult createresult;
			try
			{
				// Building the result forces most lazy values, so any resolution failure surfaces
				// inside this try and is wrapped as E4942-07; no result is added on failure.
				createresult = CreateChatResult();
				var sinfo = await StatusInfo;
				// Only the validate path promotes the author to owner in the proposed ACL.
				var acl = ValidateACL(sinfo, true);
				createresult.AccessControl = acl;
				string path;
				var xentry = ExistingMount;
				if (xentry != null)
				{
					createresult.Disposition = CollectionDisposition.Mounted;
					createresult.PresentationPath = xentry.PresentationPath.ToRootedPath();
					if (xentry.Manifest is IPublicationManifest manifest)
					{
						createresult.DisplayName = manifest.DisplayName;
						createresult.Description = manifest.Description;
					}
				}
				else
				{
					path = MountPath.ToRootedPath();
					Trace(true, LogSeverity.highlight, $"R4534-15: proposing presentation path " + path.Quote()
						+ " implied by:", new
						{
							hint = LogicalName,
							mount = MountPath?.ToRootedPath(),
							file = Path.ToRootedPath(),
							uri = CollectionTemplate,
							acl
						}.ToDebugString());
					createresult.DisplayName = DisplayName;
					createresult.Description = Properties.Description;
					createresult.PresentationPath = path;
					createresult.MountPathSGL = ChatChangeSetConverter.ConvertToPathSegmentList(path, false, false);
					// With no existing mount, the proposal counts as mounted only if the status
					// says the URI is already in the mount table; otherwise it is rejected.
					createresult.Disposition = sinfo.IsInMountTable
									? CollectionDisposition.Mounted
								: CollectionDisposition.Rejected;
				}
			}
			catch (Exception e)
			{
				throw new ChatOperationException("E4942-07: CHAT mount validation failed.", e);
			}

			AddResult(createresult);
		}

		async Task CreateEffectuate()
		{
			var createresult = CreateChatResult();
			var sinfo = await StatusInfo;
			// Unlike validation, errors are not wrapped and the ACL is used without owner
			// promotion; mounting precedes the publish decision because that decision reads the
			// mounted entry's manifest.
			var acl = ValidateACL(sinfo, false);
			var entry = await MountCollection();
			createresult.Disposition = CollectionDisposition.Mounted;
			createresult.PresentationPath = entry.PresentationPath.ToRootedPath();
			if (ShouldPublish(entry))
				await PublishCollection(entry, acl);
			AddResult(createresult);
		}

		bool ShouldPublish(ICollectionManagerEntry entry)
		{
			bool result = false;
			// With a publication manifest, publishing needs both owner permission for Author and a
			// template that requires publication. Without one, the result is true regardless of
			// template.
			var publicationrequired = CollectionTemplate.IsPublicationRequired();
			if (entry.Manifest is IPublicationManifest manifest)
			{
				result = manifest.IsUserPermissionGranted(Author, PublicationPermission.owner) && publicationrequired;
			}
			else
				result = true;
			return result;
		}

		/// <summary>
		/// Mounts a collection according to command and gets any mount entry.
		/// </summary>
		async Task<ICollectionManagerEntry> MountCollection()
		{
			string mountpath;
			// A new mount is persistent and created if absent. A non-null Repository is required,
			// because its Location is read for the trace.
			if (ExistingMount == null)
			{
				Trace(Verbose, $"M4534-11: CHAT mount " + MountPath.ToRootedPath() + " " + CollectionURI + " ...");
				mountpath = GetEffectivePresentationPath();
				var request = new CollectionMountInstruction
				{
					CollectionURI = CollectionURI,
					MountPath = mountpath,
					IsPersistent = true,
					CreateIf = true,
				};
				request.Repositories.Add(Repository);
				Trace(true, "M4501-07: CHAT instruction MOUNT " + CollectionURI.Quote()
					+ " on " + Repository.Location.Quote() + " ...", request.ToDebugString());
				await request.ExecuteAsync(this);
			}
			else
				mountpath = ExistingMount.FileName;
			// Reopening by mount path confirms the mount happened, and its URI must equal
			// CollectionURI or Check fails with E4533-18.
			var entry = Collections.OpenCollection(PathBuilder.Parse(mountpath), throwOnFail: false);
			Check(entry != null, "E4502-09: entry expected.");
			Check(CollectionURI == entry.CollectionURI, "E4533-18: collection-uri mismatch.");
			return entry;
		}

		async Task PublishCollection(
				ICollectionManagerEntry entry, AccessControlCollection acl)
		{
			// The hosted manifest's template takes precedence over the command's.
			var template = GetEffectiveTemplate(entry);
			Trace(Verbose, $"M4534-11: CHAT publish " + MountPath.ToRootedPath().Quote()
				+ " " + CollectionURI.Quote() + " template [" + template + "] ...");
			var request = new PublishInstruction();
			request.WithRepository(entry.MasterRepository);
			request.WorkingDirectory = new PathSpecModel(entry.FileName);
			request.Kind = template;
			request.DisplayName = DisplayName;
			request.Description = Properties.Description;
			request.LogoURI = Properties.LogoURI;
			request.RevenueAccountURI = Properties.RevenueAccountURI;
			request.EnableComments = Properties.EnableComments;
			if (Properties.Keywords is string keywords)
				request.Keywords = keywords.Split([' ', ',']).Select(s => s.Trim()).ToList();
			// Participants come from the ACL, and only for templates that have participants.
			if (template.HasParticipants())
				request.Participants.WithGroup(ConvertToSharingGroup(acl));
			request.WithPublishers(Command.Publishers.GetRepositoryLocations());

			Trace(true, "M4532-13: CHAT instruction PUBLISH " + CollectionURI.Quote() + " ...",
				request.ToDebugString());
			await request.ExecuteAsync(this);
		}

		ChatCreateResult CreateChatResult()
		{
			// Reading these properties resolves the collection URI, logical name and repository,
			// so this call drives most of the lazy validation. CollectionTemplate holds the raw
			// template string.
			var createresult = new ChatCreateResult
				{
					Action = ActionCode,
					Author = Author,
					CollectionTemplate = Template,
					CollectionURI = CollectionURI,
					LogicalName = LogicalName,
					RepositoryLocation = Repository?.Location,
					Publishers = ManifestConverter.GetRepositoryList(Command.Publishers),
				};
			return createresult;
		}

		/// <summary>
		/// Gets effective value of collection template argument including given from hosted manifest.
		/// </summary>
		ManifestKind GetEffectiveTemplate(ICollectionManagerEntry entry)
		{
			return entry?.Manifest?.Template ?? CollectionTemplate;
		}

		string GetEffectivePresentationPath()
		{
			// Falls back from the mount path to the logical path, then to the template's default
			// container joined with LogicalName.
			if (MountPath != null)
				return MountPath.ToRootedPath();
			if (IsLogicalPathSpecified)
				return Path.ToRootedPath();
			string directoryname = CollectionTemplate.GetDefaultContainerPath(), filename = LogicalName;
			return directoryname + "/" + filename;
		}

		void WriteManifest(ICollectionManagerEntry entry, AccessControlCollection acl)
		{
			// Fills the properties with the collection URI, display name and keywords defaulting
			// to LogicalName, and the given ACL. It generates a manifest change set and applies it
			// through the entry's file system.
			var properties = Command.Properties ?? new PublicationProperties();
			properties.SubjectURI = CollectionURI;
			properties.DisplayName = properties.DisplayName ?? LogicalName;
			properties.Keywords = properties.Keywords ?? LogicalName;
			properties.AccessControl = acl;
			var change = ChangeSetFactory.CreateChangeSet();
			new ManifestGenerator().WithAuthor(Security).WithProperties(properties).WithTemplate(Template).WriteTo(change);
			change = entry.FS.IO.Write(change, null);
			Trace(true, "M4387-07: manifest " + entry.FileName.Quote() + " change-set applied:",
				properties.ToDebugString(), change.ToDebugString());
		}
 
		#endregion
	}
}
