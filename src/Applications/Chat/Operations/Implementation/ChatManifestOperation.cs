using CFS.Database;

using DORLERIA;
using DORLERIA.Extensions;
using DORLERIA.Validation;
using DORLERIA.Security;
using DORLERIA.Manifest;
using DORLERIA.Changes;
using DORLERIA.FileSystems;
using DORLERIA.Streams;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Shell;
using DORLERIA.Shell.Model;

using Applications.Chat.Operations.Abstract;
using Applications.Chat.Data;
using Applications.Chat.Diagnostics;
using Applications.Chat.Converters;
using Applications.Chat.Manifest;

using Common;

using System.Collections.Specialized;
namespace Applications.Chat.Operations.Implementation;


/// <summary>
/// """chat-user-4385: manifest""" create, read and update publication manifest.
/// </summary>
internal class ChatManifestOperation : Applications.Chat.Operations.Abstract.Operation
{
  /// <summary>
  /// Each lazy field runs its validator on first read only, so an action that never touches
  /// Anchors, Properties or AccessControl never fails on a missing publication argument.
  /// </summary>
  private readonly Lazy<IEnumerable<byte[]>> _anchors;
  private readonly Lazy<PublicationProperties> _properties;
  private readonly Lazy<AccessControlCollection> _accesscontrol;

  #region Information properties

  public override string ActionCode { get; }
  protected ChatManifestCommand Command { get; }

  public override string CommandName => "MANIFEST";

  /// <summary>
  /// Publication anchors and labels.
  /// </summary>
  protected IEnumerable<byte[]> Anchors => this._anchors.Value;

  /// <summary>
  /// Publication properties.
  /// </summary>
  protected PublicationProperties Properties => this._properties.Value;

  /// <summary>
  /// Publication access control.
  /// </summary>
  protected AccessControlCollection AccessControl => this._accesscontrol.Value;

  #endregion
  /// <summary>
  /// Construct with context.
  /// </summary>
  /// <param name="context">The operation context.</param>
  public ChatManifestOperation(OperationContext context) : base(context)
  {
    this.Command = (ChatManifestCommand) context.Command;
    // A command without an action is dispatched as "default", which runs the manifest inquiry.
    this.ActionCode = this.Command.Action ?? "default";
    this.SetLogicalPath(this.Command.LogicalPath);
    this.SetTemplate(this.Command.Template);

    // post
    this._anchors = new Lazy<IEnumerable<byte[]>>(ValidateAnchors);
    this._properties = new Lazy<PublicationProperties>(ValidateProperties);
    this._accesscontrol = new Lazy<AccessControlCollection>(ValidateAccessControl);
  }

  /// <inheritdoc />
  protected override bool ShowSummary => base.ShowSummary ||
    ClassTrace.IsTraceEnabled(typeof(ChatManifestOperationTraceFlag));

  /// <summary>
  /// Validate manifest for propose or publish.
  /// </summary>
  /// <returns>Propose or publish properties.</returns>
  /// <exception cref="ArgumentException">Publication (argument) required.</exception>
  private PublicationProperties ValidateProperties() =>
    this.Command.Argument as PublicationProperties ??
      throw new ArgumentException($"E4385-12: publication argument required.");

  /// <summary>
  /// Validate required anchors.
  /// </summary>
  /// <returns>The anchors.</returns>
  /// <exception cref="ArgumentException">Publication anchor required.</exception>
  private IEnumerable<byte[]> ValidateAnchors()
  {
    // Reading Properties here forces ValidateProperties first, so a missing argument reports
    // E4385-12 before the empty-keywords error E4384-01 can be raised.
    var anchors = KeywordConverter.ParseSearchText(this.Properties.Keywords);
    return anchors.Count == 0 ?
      throw new ArgumentException($"E4384-01: publication keywords required.") : anchors;
  }

  /// <summary>
  /// Validate and initialize access control. The collection items is
  /// initialized because it's required for create only.
  /// </summary>
  /// <returns>The access control collection.</returns>
  private AccessControlCollection ValidateAccessControl()
  {
    var result = this.Command.AccessControl ?? new();
    // Entries is made non-null so the grant loop in PublishToRepository can enumerate it without a
    // null check when the command supplies no entries.
    result.Entries = result.Entries ?? new List<AccessControlEntry>();
    return result;
  }

  /// <inheritdoc />
  public override async Task Execute()
  {
    Exception? error = null;
    try
    {
      // action dispatch
      switch (this.ActionCode)
      {
        case "default":
        case "user-manifest-inquiry":
        case "content-manifest-inquiry":
        case "manifest-inquiry":
          await this.InquireManifest();
          break;
        case "manifest-publish":
          await this.Publish();
          break;
        case "collection-status":
          await this.InquireCollectionStatus();
          break;
        // user read & update support
        case "contact-record":
        case "contact-lookup":
          await this.ContactLookup();
          break;
        case "contact-export":
          await this.ContactExport();
          break;
        // This action is accepted and deliberately does nothing, so it gets neither a result nor
        // the unsupported-action error.
        case "collection-create":
          break;
        default:
          throw new ArgumentException(
            $"E4380-13: MANIFEST action {this.ActionCode.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not supported.");
      }
    }
    catch (Exception e)
    {
      // The error is kept so the finally block can trace the failure; the rethrow keeps the
      // original stack trace.
      error = e;
      throw e.PreserveStackTrace();
    }
    finally
    {
      // trace result
      if (ShouldTrace(error))
      {
        TraceResult(this.Command, error, "M4403-01", this.Command.LogicalPath,
          LogSeverity.debug);
      }
    }
  }

  /// <summary>
  /// Find the publication manifest and return the result.
  /// </summary>
  /// <returns></returns>
  private async Task InquireManifest()
  {
    // open object - includes complete-manifest check
    var pmodel = PresentationFactory.GetModel(await this.Manifest);
    // collect result
    var result = new ManifestResult();
    // These fields are filled even without a manifest; the role flags and collection fields are
    // filled only when one exists.
    result.URI = pmodel.URI;
    result.Content = pmodel.Presentation.Properties;
    // check manifest role applicability
    var manifest = pmodel.Presentation.Manifest;
    if (manifest != null)
    {
      // set availability properties
      result.IsOwner = manifest.IsUserInRole(this.UserName, SharingRole.Administrator);
      result.IsWritable = manifest.IsUserInRole(this.UserName, SharingRole.Contributor);
      // collection information
      result.CollectionURI = manifest.CollectionURI;
      // proposal "manifest" root-namespace, main, or user presentation
      if (result.CollectionURI != null &&
        manifest.CollectionTemplate != ManifestKind.Unknown)
      {
        result.CollectionTemplate = manifest.CollectionTemplate.ToString();
        if (manifest.CollectionTemplate is ManifestKind.RootManifest or
          ManifestKind.PersonalManifest)
        {
          result.MountPathProposed = PublicationOperations.BuildConversationMountPath(
            result.CollectionURI, manifest.CollectionTemplate);
        }
      }
    }

    // add publication option details
    result.PublicationOptions = pmodel.GetPublicationTemplates().ToList();
    // add descriptor
    if (this.Command.WantDescriptor &&
      result.Content is { } content)
    {
      // The descriptor is added before the manifest result, so consumers see it first in the
      // result order.
      this.AddResult(RecordSetDescriptorFactory.GetDescriptor(content.GetType()));
    }

    // append workspace state - new
    this.AddResult(result);
  }

  /// <summary>
  /// Inquire the status of the command's collection and add it to the result.
  /// </summary>
  /// <returns></returns>
  private async Task InquireCollectionStatus()
  {
    this.AddResult(await this.GetCollectionStatus(this.Command.CollectionURI));
  }

  /// <summary>
  /// Publish the conversation defined by the properties with the action however
  /// defaults to the root-namespace manifest.
  /// </summary>
  /// <returns></returns>
  private async Task Publish()
  {
    // prepare
    Enum.TryParse<ManifestKind>(this.Command.Template, out var kind);
    // validation
    var entry = await this.GetManifestEntry();
    // prepare from properties
    var instruction = new PublishInstruction()
    {
      DisplayName = this.Properties.DisplayName,
      Description = this.Properties.Description,
      MainContentURI = this.Properties.MainContentURI,
      LogoURI = this.Properties.LogoURI,
      Kind = kind,
      Keywords = this.Properties.KeywordInfos.ExtractUserKeywords().ToList(),
    };
    // set content directory - only necessary if register operation
    if (kind != ManifestKind.UserManifest)
    {
      // Every kind except UserManifest gets the manifest entry's path as its working directory.
      instruction.WorkingDirectory = new PathSpecModel(entry.Path);
    }
    // repositories
    if (this.Properties.Repositories is { } repositories)
    {
      // The false and true flags separate plain repositories from publisher repositories within
      // the same instruction.
      instruction.WithRepositories(
        repositories.Items.Select(r => RM.GetRepositoryLocator(r.URI)), false);
    }
    if (this.Properties.Publishers is { } publishers)
    {
      instruction.WithRepositories(
        publishers.Items.Select(r => RM.GetRepositoryLocator(r.URI)), true);
    }
    // invoke operation
    await instruction.ExecuteAsync(this);
  }

  /// <summary>
  /// Read a contact and build the record result.
  /// </summary>
  /// <param name="username">The string username.</param>
  /// <returns>The contact record or null.</returns>
  private async Task<ContactRecord?> ContactRead(string username)
  {
    // prepare
    ContactRecord? record = null;
    IManifestEntry? mentry = null;
    var isincontacts = false;
    // validate potential username
    if (!UserNameValidator.IsValidUserName(username))
    {
      throw new ArgumentException("E4531-22: username malformed.");
    }
    // weak test - square brackets... just return record
    var isbuiltingroup = UserNameValidator.IsBuiltInGroupName(username);
    // contacts
    try
    {
      // find user in cache - get-contact-entry handles user names and group names
      try
      {
        // Only a lookup that returns without throwing marks the contact as in contacts; a
        // FileNotFoundException leaves isincontacts false and mentry null.
        mentry = await this.ManifestCache.GetContactEntry(username);
        isincontacts = true;
      }
      catch (FileNotFoundException e)
      {
        Warning(this.ShowWarnings, $"W4952-05: manifest entry for user {username.Quote()} was not found.", e);
      }
      // contact lookup if the user is not in contacts and not a qualified group
      if (mentry == null && !isbuiltingroup)
      {
        // Built-in group names skip the trust lookup, so a group that is missing from the cache
        // ends in the not-available error below.
        mentry = await this.Collections.Trust.Lookup(username, TrustRelation.User);
      }
      // no user manifest
      if (mentry == null)
        throw new FileNotFoundException($"E4952-12: contact {username.Quote()} manifest-entry not available.");
      // extract presentation object and cast to credential record
      record = (ContactRecord) PresentationFactory.GetPresentation(mentry)
        .GetProperties(typeof(ContactRecord));
      record.IsInContacts = isincontacts;
      record.IsBuiltInGroup = isbuiltingroup;
      record.IsManifestAvailable = mentry.Manifest != null;
    }
    catch (Exception e)
    {
      // report the failure, the record stays null
      e = e.PruneToSignificant();
      // Every failure inside the try, including the cast and the not-available error, is reduced
      // to this warning and a null record. A malformed username is checked before the try, so it
      // still throws to the caller.
      Warning(true, $"W4662-23: contact {username.Quote()} information unavailable: {e.Message}", e);
    }
    // return record or null
    return record;
  }

  /// <summary>
  /// Lookup a user in the application context, create a record for the information and return
  /// the result. Missing user manifests results in the record range name property being set to
  /// the user name property.
  /// </summary>
  /// <returns></returns>
  private async Task ContactLookup()
  {
    // declare
    ContactRecord? record = null;
    // This value is passed straight to ContactRead, which throws if it is not a valid user name.
    var username = this.Command.LogicalPath; // str-not-null

    // search existing manifests - contact, then trust entry
    record = await this.ContactRead(username);
    // check if not found then time to propose a user
    record = record ?? this.ContactRecordGenerate(username);
    this.AddResult(record);
  }

  /// <summary>
  /// Generate a contact record
  /// </summary>
  /// <param name="username">A user name.</param>
  /// <returns>A contact record.</returns>
  private ContactRecord ContactRecordGenerate(string username)
  {
    var record = new ContactRecord
    {
      UPN = username
    };
    // fill in private keys
    var context = this.Collections.Certificates.LookupContext(username, true);
    // With no certificate context only UPN is set; the key fields and the icon stay unset.
    if (context != null)
    {
      record.KeyIdentifier = context.KeyIdentifier;
      record.HasPrivateKey = context.HasPrivateKey;
      // The credential icon is chosen only when HasPrivateKey is exactly true; false or unset
      // gives the unknown-user icon.
      record.IconRID = (record.HasPrivateKey == true) ? "{CHAT.R.Credential.Icon}" :
        "{CHAT.R.User.Unknown.Icon}";
    }
    // return the result
    return record;
  }

  /// <summary>
  /// Export a contact from the workspace - opens the sites forms in "import" mode to
  /// initialize the form fields with the contact information.
  /// </summary>
  /// <returns></returns>
  private async Task ContactExport()
  {
    // get the contact
    var contact = await this.ContactRead(this.Command.LogicalPath);
    if (contact != null)
    {
      var result = new UriInfoResult
      {
        SiteName = "Contact Information",
        SiteURI = this.BuildContactImportURI(contact)
      };
      this.AddResult(result);
    }
    else
      throw new FileNotFoundException("E5117-04: contact not found.");
  }

  /// <summary>
  /// Construct a site open URI that opens the site's form in import mode.
  /// </summary>
  /// <param name="contact">The contact record.</param>
  /// <returns>A contact URI.</returns>
  private string BuildContactImportURI(ContactRecord contact)
  {
    // create query
    var query = new NameValueCollection();
    query["u"] = contact.UPN;
    // The "l" parameter is added only when there is at least one repository. For two repository
    // URIs A and B its value is "A;B" before query encoding.
    if (contact.Repositories?.Items is { Count: > 0} uris)
    {
      query["l"] = uris.Select(u => u.URI).ToSeparatorList(";");
    }
    // return mini-uri
    return "cfs:c5117-03?" + UriConverter.EncodeQueryString(query);
  }

  /// <summary>
  /// Create a publication and distribute in user-manifest context.
  /// </summary>
  /// <param name="cset">The change-set.</param>
  /// <param name="mcontenttype">The manifest template content type.</param>
  /// <returns>The publication result.</returns>
  private async Task<PublicationResult> PublishToRepository(ChangeSet cset,
    string mcontenttype)
  {
    // publication task
    var ptask = new PublishTask(cset, this.Collections.DefaultRepository,
        this.Security, mcontenttype).WithAnchors(this.Anchors);
    // grant access
    foreach (var entry in this.AccessControl.Entries)
    {
      // Each access entry is granted individually on the task before it starts, so the grants are
      // applied to the publication it creates.
      ptask.WithAccess(entry.UserName, entry.Permission);
    }
    return await ptask.Start();
  }

  /// <summary>
  /// Detach any prior publications from the latest publication using the network location.
  /// Generally if the primary key including keywords and primary content matches then
  /// the publication is "refreshed" by uploading changes.
  /// </summary>
  /// <param name="pr">The publication result.</param>
  /// <param name="manifest">The conversation manifest.</param>
  /// <returns>A collection of detach operation results.</returns>
  private async Task<PublicationResultCollection> DetachFromRepository(
    PublicationResult pr, IPublicationManifest? manifest)
  {
    // remove and replace publications matching primary key and provide collection result
    var publications = manifest?.Publications?.ToList() ??
      new List<PublicationResult>();
    // remove matches
    var detach = PublicationOperations.GetSuperseded(publications, pr).ToList();
    // time to assert in-account
    return await new DetachTask(this.Security)
      .WithPublications(detach).Start();
  }

  /// <summary>
  /// Write the manifest into the work-space using the supplied or stored
  /// properties, author, and template..
  /// </summary>
  /// <param name="properties">The properties to serialize.</param>
  /// <param name="pr">The optional result.</param>
  private void WriteManifestToSource(PublicationProperties? properties,
    PublicationResult? pr)
  {
    var info = this.Info;
    var cs = ChangeSetFactory.CreateChangeSet();
    this.WriteManifestToChangeSet(cs, properties, pr);
    // The change-set is rebased onto the entry's relative path before writing, so element paths
    // land under the workspace entry rather than at its root.
    cs = cs.PrependPath(info.RelativePath);
    cs = info.Projector.IO.Write(cs);
    this.Trace(true, $"M4383-15: manifest change-set (workspace update) " + $"{this.Path.ToRootedPath()}:", cs.ToDebugString());
  }

  /// <summary>
  /// Write the manifest into a change-set using the supplied or stored
  /// properties, author, and template..
  /// </summary>
  /// <param name="cset">The change-set.</param>
  /// <param name="properties">The properties to serialize.</param>
  /// <param name="pr">The optional result.</param>
  private void WriteManifestToChangeSet(ChangeSet cset,
    PublicationProperties? properties, PublicationResult? pr = null)
  {
    new ManifestGenerator()
      .WithAuthor(this.Security)
      .WithTemplate(this.Template)
      .WithProperties(properties)
      .WithPublication(pr).WriteTo(cset);
  }

  /// <summary>
  /// Write the manifest into the chagne-set.
  /// </summary>
  /// <param name="cset">The change-set.</param>
  /// <param name="edited">The manifest template.</param>
  private void WriteManifest(ChangeSet cset, IPublicationManifestTemplate edited)
  {
    using DORLERIAStream stream = new();
    edited.Save(stream);
    this.WriteFile(cset, "manifest.xml", stream);
  }

  /// <summary>
  /// Write the file content into the change-set.
  /// </summary>
  /// <param name="cset">The change-set.</param>
  /// <param name="filename">The filename.</param>
  /// <param name="content">The content.</param>
  private void WriteFile(ChangeSet cset, string filename, DORLERIAStream content)
  {
    var loc = content.PersistedLocator; // get access to file
    var cont = new DORLERIA4260Content(null, loc);
    // ReplaceElement means a file that already exists under this name in the change-set, such as
    // manifest.xml, is overwritten rather than duplicated.
    cset.ReplaceElement(ChangeSetFactory.File(filename, cont));
  }

  /// <summary>
  /// Construct a standard manifest subject URI.
  /// </summary>
  /// <returns></returns>
  private string ConstructSubjectURI() =>
    new[] { "cfs:publication", "chat-user-4385", this.Security.UserName }
      .Concat(this.Path).ToSeparatorList(":");

  /// <summary>
  /// Parse the subject URI, ensure it is valid.
  /// </summary>
  /// <param name="argument">The subject argument.</param>
  /// <returns>A valid subject URI.</returns>
  private string CheckSubjectURI(string argument) =>
    !Uri.TryCreate(argument, UriKind.Absolute, out var _) ?
      throw new ArgumentException($"E4385-14: manifest subject URI argument " +
        $"{argument.Quote()} was not accepted.") : argument;

  /// <summary>
  /// Extract file elements from the provided workspace and merge into the
  /// current workspace.
  /// </summary>
  /// <param name="inputSet">The change-set.</param>
  /// <param name="filenames">The filenames to extract.</param>
  private void InstallFiles(ChangeSet inputSet, params string[] filenames)
  {
    var workEntry = this.Info;
    // Elements are kept only when their name exactly matches one of the given filenames; all other
    // elements of the input set are dropped.
    var cs = ChangeSetFactory.CreateChangeSet().WithElements(
      inputSet.Elements.Where(
        e => filenames.Contains(e.Name)));
    cs = cs.PrependPath(workEntry.RelativePath);
    cs = workEntry.Projector.IO.Write(cs);
    this.Trace(true, $"M4383-15: manifest change-set (workspace update):",
      cs.ToDebugString());
  }

  /// <summary>
  /// Acquire the entire resource collection graph pointed to be the
  /// current path.
  /// </summary>
  /// <param name="filter">The filter type.</param>
  /// <returns></returns>
  private ChangeSet AcquirePublicationContent(ChangeSetFilter? filter = null) =>
    this.Collections.Read(new(this.Path)).Filter(filter);

  /// <summary>
  /// Filter out changes that are not part of the user manifest.
  /// </summary>
  /// <param name="args">The filter arguments.</param>
  /// <param name="contact">The user record.</param>
  /// <returns>True if section, false to keep.</returns>
  private bool UserManifestFilter(ChangeSetFilterArgs args, ContactRecord contact)
  {
    var result = false;
    var spath = args.Path.ToPath();
    // The result is true only for an exact string match with the contact's logo or main-content
    // URI; every other path gives false.
    if (spath == contact.LogoURI || spath == contact.MainContentURI)
      result = true;
    return result;
  }
}
