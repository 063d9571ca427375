/*
 * Runs the MOUNT chat command with the actions mount-status, mount-validate, mount and unmount.
 * Three views of the collection are each computed at most once and shared through Lazy<Task>
 * fields. Local status comes from the collection manager and the mount table. Collection status
 * comes from the normalized collection URI, and repository status from the repository monitor
 * session. ValidateCurrent merges them into one MountResult, and MountValidate decides from it
 * what may happen at the target path. MountEffectuate and UnMountEffectuate then run the
 * instruction and return an updated clone, which Execute adds as the operation result.
 */
using DORLERIA.Security;
using DORLERIA.Shell.Model;

using CUBE4265;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Common;
using Common.Collections;

using Applications.Chat.Data;
using Applications.Chat.Diagnostics;
using Applications.Chat.Exceptions;
using Applications.Chat.Operations.Abstract;

using DORLERIA;
using DORLERIA.Collections;
using DORLERIA.Collections.Data;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Validation;

using Applications.Chat.Converters;

namespace Applications.Chat.Operations.Implementation;

internal class MountOperation
  : Operation
{
  /// <summary>
  /// What this host already knows about the collection: values from an opened collection entry,
  /// filled out by the first mount-table record.
  /// </summary>
  class LocalStatus
  {
    public bool IsMounted;
    public string CollectionURI;
    public string MountPath;
    public IPublicationManifest Manifest;
    /// <summary>
    /// Ordered, so that ValidateCurrent can take the first entry as the repository whose status is
    /// reported.
    /// </summary>
    public OrderedSet<IRepositoryLocator> Repositories;
    public string ActorUserName;

    public LocalStatus()
      => this.Repositories = new OrderedSet<IRepositoryLocator>();
  }

  /// <summary>
  /// The collection as resolved from the normalized URI: where it is already presented, and whether
  /// its security could be acquired.
  /// </summary>
  class CollectionStatus
  {
    public string CollectionURI;
    public string MountPath;
    public bool IsAvailable;
  }

  class RepositoryStatus
  {
    public bool IsWritable;
    public string Location;
  }

  /// <summary>
  /// Falls back to mount-status when the command names no action, so a bare MOUNT only reports.
  /// </summary>
  public override string ActionCode
    => (this.Command.Action ?? "mount-status");

  protected MountCommand Command
    => (MountCommand)this.Context.Command;

  public override string CommandName
    => "MOUNT";

  /// <summary>
  /// Each Lazy&lt;Task&lt;...&gt;&gt; starts its validator on first access, and every later access
  /// awaits that same task, so validators that await one another share results instead of repeating
  /// lookups.
  /// </summary>
  readonly Lazy<Task<LocalStatus>> _local;
  private Task<MountOperation.LocalStatus> LS
    => this._local.Value;

  readonly Lazy<Task<CollectionStatus>> _colstat;
  private Task<MountOperation.CollectionStatus> CS
    => this._colstat.Value;

  readonly Lazy<Task<RepositoryStatus>> _repostat;
  private Task<MountOperation.RepositoryStatus> RS
    => this._repostat.Value;

  readonly Lazy<Task<Uri>> _colluri;
  private Task<System.Uri> CollectionURI
    => this._colluri.Value;

  readonly Lazy<IMountManager> _mountmanager;
  private IMountManager MountManager
    => this._mountmanager.Value;

  readonly Lazy<Task<MountResult>> _current;
  private Task<MountResult> CurrentStatus
    => this._current.Value;

  readonly Lazy<IRepositoryLocator> _repository;
  private IRepositoryLocator Repository
    => this._repository.Value;

  /// <summary>
  /// Path is set from the command's mount path in the constructor, so an empty Path means the
  /// command gave no mount path.
  /// </summary>
  bool IsMountPathGiven
    => (0 != this.Path.Length);

  public MountOperation(OperationContext context) : base(context)
  {
    // Must run before any validator is evaluated, because the validators read this.Path.
    SetLogicalPath(this.Command.MountPath);

    this._local = new(this.ValidateLS);
    this._colstat = new(this.ValidateCS);
    // Status of the command's or default repository. ValidateCurrent calls ValidateRS directly for
    // a locally bound repository, and that call is not cached.
    this._repostat = new(() => this.ValidateRS(this.Repository));
    this._mountmanager = new(this.ValidateMountManager);
    this._repository = new(this.ValidateRepository);
    this._current = new(this.ValidateCurrent);
    this._colluri = new(this.ValidateCollectionURI);
  }

  /// <summary>
  /// May return null; ValidateLS then skips the mount-table lookup.
  /// </summary>
  private IMountManager ValidateMountManager()
    => this.Collections.TryGetService<IMountManager>();

  private IRepositoryLocator ValidateRepository()
  {
    var location =
      this.Command.Location;

    // An explicit location is resolved through the repository manager; otherwise the default
    // repository is used, and an ArgumentException is thrown when neither yields a locator.
    var locator =
      (null != location)
      ? RepositoryManager.Lookup(location)
      : this.Collections.DefaultRepository;

    if (null == locator)
      throw new ArgumentException("E4944-07: missing repository specification.");

    this.Trace(
      ShowValidation,
      $"M4944-06: using repository {locator.Location.Quote()}.");

    return locator;
  }

  /// <summary>
  /// A given path takes precedence over the URI for finding the collection entry, but the mount
  /// table is searched whenever the command carries a URI.
  /// </summary>
  private async Task<LocalStatus> ValidateLS()
  {
    var result
      = new LocalStatus();

    var collectionURI
      = this.Command.CollectionURI;

    if (0 != this.Path.Length)
    {
      var collectionEntry =
        this.Collections.OpenCollection(this.Path, throwOnFail: false);

      if (null != collectionEntry)
      {
        // The entry found for the path must sit at exactly that path; for example, a requested
        // path of 3 elements that resolves to an entry whose presentation path has 2 elements
        // throws.
        if (this.Path.Length != collectionEntry.PresentationPath.Length)
          throw new ChatOperationException(
            "E4942-16: another collection is already mounted under the given path.");

        this.ApplyCollectionEntry(result, collectionEntry);
      }
    }

    else if (null != collectionURI)
    {
      var collectionEntry = this.Collections.OpenCollectionURI(collectionURI);

      if (null != collectionEntry)
        this.ApplyCollectionEntry(result, collectionEntry);
    }

    // Runs even when an entry was found; ApplyMountRecord keeps values that are already set, so
    // entry values win while the record's repositories are appended.
    if (null != collectionURI)
    {
      var mountManager =
        this.MountManager;

      if (null != mountManager)
      {
        var mountQuery
          = new MountTableQuery() { CollectionURI = collectionURI, };

        var mounts =
          await mountManager.ReadMountRecords(mountQuery);

        // Only the first matching record is used.
        var mountRecord =
          mounts.FirstOrDefault();

        if (null != mountRecord)
          this.ApplyMountRecord(result, mountRecord);
      }
    }

    // IsMounted is set only from a collection entry, so a mount record alone never loads a
    // manifest; when it is set, MountPath came from that entry.
    if (result.IsMounted)
    {
      var path =
        PathBuilder.Parse(result.MountPath);

      var manifestEntry =
        await this.Collections.ManifestCache.GetEntry(path);

      result.Manifest = manifestEntry.Manifest;
    }

    this.Trace(
      ShowValidation,
      $"M4942-17: found local status:", result.ToDebugString());

    return
      result;
  }

  private void ApplyCollectionEntry(
      LocalStatus result,
      ICollectionManagerEntry entry)
  {
    // Mounted means the entry reports ready, not merely that it exists.
    result.IsMounted
      = entry.IsReady;
    result.CollectionURI
      = entry.CollectionURI;
    result.MountPath
      = entry.PresentationPath.ToRootedPath();
    result.ActorUserName
      = entry.Security?.UserName;

    var replication =
      entry.Replication;

    // Without replication data, the entry contributes no repositories.
    if (null != replication)
      result.Repositories.AddRange(replication.RepositoryBindings);
  }

  private void ApplyMountRecord(
    LocalStatus result,
    MountTableRecord record)
  {
    // The ?? keeps anything set from the collection entry and takes record values only for gaps.
    result.CollectionURI
      = (result.CollectionURI ?? record.CollectionURI);
    result.MountPath
      = (result.MountPath ?? record.MountPath);

    result.Repositories.AddRange(
      this.LookupRepositoryLocators(record.Repositories));

    result.ActorUserName
      = (result.ActorUserName ?? record.ActorUserName);
  }

  /// <summary>
  /// A null URI list is treated as empty.
  /// </summary>
  private IEnumerable<IRepositoryLocator> LookupRepositoryLocators(
    IEnumerable<string> urilist)
    => (urilist ?? Array.Empty<string>())
    .Select((u) => RepositoryManager.Lookup(u));

  /// <summary>
  /// An explicit command URI wins; only otherwise is local status awaited to supply the URI. A null
  /// normalized result is traced as "not specified".
  /// </summary>
  private async Task<System.Uri> ValidateCollectionURI()
  {
    var collectionURI =
      this.Command.CollectionURI
        ?? (await this.LS).CollectionURI;

    var result =
      CollectionUriValidator.NormalizeCollectionURI(collectionURI, true);

    if (null != result)
      this.Trace(
        ShowValidation,
        $"M4942-20: using collection-uri {result.ToString().Quote()}.");

    else this.Trace(
      ShowValidation,
      $"M4943-09: collection-uri not specified.");

    return
      result;
  }

  private async Task<CollectionStatus> ValidateCS()
  {
    var collectionURI =
      (await this.CollectionURI)?.ToString();

    var result
      = new CollectionStatus() { CollectionURI = collectionURI, };

    if (null != result.CollectionURI)
    {
      var collectionEntry
        = this.Collections.OpenCollectionURI(collectionURI);

      if (null != collectionEntry)
        result.MountPath = collectionEntry.PresentationPath.ToRootedPath();

      // Availability means collection security could be acquired through this.Repository. A
      // FileNotFoundException leaves IsAvailable false, and resolving Repository can throw when no
      // repository is specified.
      try
      {
        var collectionSecurity
          = await this.Security.AcquireCollectionSecurity(
            collectionURI,
            this.Repository);

        result.IsAvailable
          = (null != collectionSecurity);
      }
      catch (System.IO.FileNotFoundException)
      {
        // IGNORE
      }
    }

    else
    {
      // Without a collection URI, the only known mount path is the one given in the command.
      result.MountPath
        = (this.IsMountPathGiven ? this.Path.ToRootedPath() : null);
    }

    this.Trace(
      ShowValidation,
      $"M4942-19: found collection status:", result.ToDebugString());

    return
      result;
  }

  private async Task<RepositoryStatus> ValidateRS(IRepositoryLocator locator)
  {
    var monitorStatus =
      await this.Collections.Repositories.GetMonitorStatus(locator);

    var result
      = new RepositoryStatus() { Location = monitorStatus.Location, };

    var access =
      monitorStatus.Session?.GeneralAccess;

    // Only Write or Owner access counts as writable; a missing session leaves IsWritable false.
    if ("Write" == access || "Owner" == access)
      result.IsWritable = true;

    this.Trace(
      ShowValidation,
      $"M4942-23: using repository status:",
      result.ToDebugString(),
      monitorStatus.ToDebugString());

    return result;
  }

  private async Task<MountResult> ValidateCurrent()
  {
    // Starts both lazy tasks together; the following awaits only read the completed results.
    await Task.WhenAll(this.LS, this.CS);

    var ls = await this.LS;
    var cs = await this.CS;

    var collectionURI =
      (await this.CollectionURI)?.ToString();

    var result =
      new MountResult() { CollectionURI = collectionURI, };

    // A path given in the command overrides where the collection is currently mounted.
    result.MountPath
      = ((0 != this.Path.Length) ? this.Path.ToRootedPath() : ls.MountPath);
    result.MountPathSegments
      = (result.MountPath is null ? null
      : ChatChangeSetConverter.ConvertToPathSegmentList(
        result.MountPath,
        merge: false,
        unalias: false)
      );
    result.ExistingMountPath
      = cs.MountPath;
    result.IsAvailable
      = cs.IsAvailable;
    result.IsMounted
      = ls.IsMounted;

    var lrepository =
      ls.Repositories.FirstOrDefault();

    // A repository bound in local status takes precedence over the command's or default
    // repository.
    var rs =
      (null != lrepository)
      ? await this.ValidateRS(lrepository)
      : await this.RS;

    result.MasterLocation
      = rs.Location;
    result.IsRepositoryWritable
      = rs.IsWritable;
    // Taken from default security, not from the actor recorded in local status.
    result.ActorUserName
      = this.Collections.DefaultSecurity?.UserName;

    // A preliminary flag requiring only a URI and a path; MountValidate refines it.
    result.CanMount
      = ((null != result.CollectionURI) && (null != result.MountPath));

    result.ManifestKind
      = ls.Manifest?.ManifestKindText;

    this.Trace(
      ShowValidation,
      $"M4942-22: current mount status:", result.ToDebugString());

    return result;
  }

  public override async Task Execute()
  {
    Exception error = null;
    try
    {
      var current = await this.CurrentStatus;

      MountResult result;

      switch (this.ActionCode)
      {
        case "mount-status":
          result = current;
          break;

        case "mount-validate":
          result = this.MountValidate(current);
          break;

        case "mount":
          var validated =
            this.MountValidate(current);

          result =
            await this.MountEffectuate(validated);
          break;

        case "unmount":
          var tounmount =
            this.MountValidate(current);

          result =
            await this.UnMountEffectuate(tounmount);
          break;

        default:
          throw new NotSupportedException(
            $"E4942-15: mount action {this.ActionCode.Quote()} was not supported.");
      }

      this.AddResult(result);
    }
    catch (Exception failure)
    {
      error = failure;
      // The failure is kept in error so that the finally block can decide whether to trace it.
      throw failure.PreserveStackTrace();
    }
    finally
    {
      if (this.ShouldTrace(error))
      {
        this.TraceResult(
          this.Command,
          error,
          "U4350-02",
          this.Path.ToRootedPath(),
          LogSeverity.network);
      }

    }
  }

  /// <summary>
  /// Example: mounted at /x with target /x gives IsMounted true and CanMount false; target /y gives
  /// CanMount true and MountPath /y. When not mounted, CanCreate needs an unavailable collection, a
  /// known URI, a writable repository and an explicit path.
  /// </summary>
  private MountResult MountValidate(MountResult current)
  {
    var path =
      this.IsMountPathGiven ? this.Path.ToRootedPath() : current.MountPath;

    var result =
      new MountResult()
      {
        CollectionURI = current.CollectionURI,
        IsAvailable = current.IsAvailable,
        MasterLocation = current.MasterLocation,
        IsRepositoryWritable = current.IsRepositoryWritable,
      };

    if (current.IsMounted)
    {
      if (path == current.MountPath)
      {
        result.IsMounted = true;
        result.MountPath = current.MountPath;
      }

      else result.CanMount = true;
    }

    else
    {
      result.CanMount = current.CanMount;
      result.CanCreate =
        ((!result.IsAvailable)
        && (current.CollectionURI != null)
        && current.IsRepositoryWritable
        && this.IsMountPathGiven);
    }

    // MountPath stays null when nothing can be done at the target path.
    if (result.CanMount || result.CanCreate)
      result.MountPath = path;

    return result;
  }

  private async Task<MountResult> MountEffectuate(MountResult validated)
  {
    this.Trace(
      Verbose,
      $"M4944-10: effectuating mount:", validated.ToDebugString());

    // Mounting needs CanMount, or CanCreate together with the command's CreateIf flag; CanCreate
    // without CreateIf throws.
    if ((!validated.CanMount) &&
      ((!validated.CanCreate) || !this.Command.CreateIf))
    {
      throw new InvalidOperationException(
        "E4943-02: mount not possible.");
    }

    var instruction
      = new CollectionMountInstruction()
        {
          CollectionURI = validated.CollectionURI,
          MountPath = validated.MountPath,
          IsPersistent = this.Command.MakePersistent,
          CreateIf = this.Command.CreateIf,
        };

    // The reported master location is looked up again; without one, Repository is used, which
    // throws if no repository is specified.
    instruction.Repositories.Add(
      (null != validated.MasterLocation)
      ? RepositoryManager.Lookup(validated.MasterLocation)
      : this.Repository);

    this.Trace(true,
      $"M4943-03: CHAT operation MOUNT {instruction.MountPath} -> {instruction.CollectionURI} ...",
      validated.ToDebugString(),
      instruction.ToDebugString());

    await instruction.ExecuteAsync(this);

    // Works on a clone so that the validated result passed in is left unchanged.
    var result =
      validated.Clone();

    result.IsMounted = true;
    result.CanMount = false;
    result.MountPathSegments
      = ChatChangeSetConverter.ConvertToPathSegmentList(
        validated.MountPath,
        merge: false,
        unalias: false);

    return result;
  }

  private async Task<MountResult> UnMountEffectuate(MountResult validated)
  {
    var result =
      validated.Clone();

    // IsMounted is true only when the target equals the current mount path; otherwise the clone is
    // returned unchanged, without an error.
    if (result.IsMounted)
    {
      var instruction
        = new CollectionUnMountInstruction()
        {
          FileNames ={
            new PathSpecModel(
              validated.MountPath,
              relative: false),
          },
        };

      this.Trace(true,
        $"M4945-06: CHAT operation UNMOUNT {result.MountPath} -> {result.CollectionURI} ...",
        validated.ToDebugString(),
        instruction.ToDebugString());

      await instruction.ExecuteAsync(this);

      result.IsMounted = false;
      result.CanMount = true;
    }

    return result;
  }
}
