using Common;
using DORLERIA.Changes;
using DORLERIA.Collections.Abstract;
using DORLERIA.Collections.Data;
using DORLERIA.Configuration;
using DORLERIA.Dashboard;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Messages;
using DORLERIA.Namespaces;
using DORLERIA.Notifications;
using DORLERIA.Publications;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using DORLERIA.Validation;
using Communication.Client.WebSocket;
using Security.Context;

namespace DORLERIA.Collections
{
    /// <summary>
    /// The workspace in a folder: <c>mounts.json</c> lists the collections, each kept in
    /// <c>collections/&lt;id&gt;</c> and presented at its mount path; the folders above mount
    /// paths are read-only. A publication found in repositories stands read-only at
    /// <c>~/&lt;key&gt;</c>. The folder also holds the notification, dashboard and stream stores.
    /// </summary>
    public class DORLERIAWorkspace : ICollectionManager, IWorkspaceServices, ICollectionManagerClients, IDisposable
    {
        internal static readonly string[] InventoryPath = { "@" };

        private readonly object _lock = new object();

        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        private readonly List<CollectionEntry> _entries = new List<CollectionEntry>();

        private readonly MountTable _mounts;

        public DORLERIAWorkspace(string containerDir)
        {
            ContainerDirectory = Path.GetFullPath(containerDir);
            Directory.CreateDirectory(ContainerDirectory);
            ManifestCache = new ManifestCache(this);
            _mounts = new MountTable(Path.Combine(ContainerDirectory, "mounts.json"), this);
            _services[typeof(IMountManager)] = _mounts;
            _services[typeof(INotificationStore)] = new NotificationStore(Path.Combine(ContainerDirectory, "notifications.json"));
            _services[typeof(IDashboardManager)] = new DashboardManager(Path.Combine(ContainerDirectory, "dashboard.json"), this);
            _services[typeof(ILocalStreamRepository)] = new LocalStreamRepository(Path.Combine(ContainerDirectory, "streams"));
            _services[typeof(ICertificateManager)] = new DORLERIACertificateManager();
            _services[typeof(IAONProtectionService)] = new PfxProtectionService();
            _services[typeof(ITrustManager)] = new DORLERIATrustManager(this);
            _services[typeof(IRepositoryPreferences)] = new RepositoryPreferences(this);
            _services[typeof(IPublicationManager)] = new PublicationManager(this);
            _services[typeof(IPostingManager)] = new PostingManager(this);
            Repositories = new RepositoryMonitor(this);
            Messages = new MessageManager(this);
            foreach (MountTableRecord record in _mounts.Records.Where(r => r.MountState == MountState.Mounted))
            {
                string container = GetContainer(record.CollectionURI);
                if (Directory.Exists(container))
                {
                    _entries.Add(new CollectionEntry(this, record, container, null));
                }
                else
                {
                    Log.CreateWarning().WithHeader("W5323-02: collection {0} has no folder {1}: not mounted.", record.CollectionURI, container).Submit();
                    record.MountState = MountState.Unavailable;
                }
            }
        }

        public string ContainerDirectory { get; }

        public override string ToString()
        {
            return GetType().Name + " " + ContainerDirectory;
        }

        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        private bool Verbose => ClassTrace.IsTraceEnabled(GetType());

        public IManifestCache ManifestCache { get; }

        public IRepositoryLocator DefaultRepository { get; set; }

        public ISecurityContext DefaultSecurity { get; set; }

        public ICertificateManager Certificates => GetService<ICertificateManager>();

        public IAONProtectionService Protection => GetService<IAONProtectionService>();

        public ITrustManager Trust => GetService<ITrustManager>();

        public RepositoryMonitor Repositories { get; }

        public MessageManager Messages { get; }

        public bool IsAutoLoginEnabled => DORLERIAConfiguration.SettingsDirectory != null;

        public event EventHandler<NamespaceEventArgs> CollectionChanged;

        /// <summary>
        /// A change written to the collection presented at the path goes on to its repositories.
        /// </summary>
        internal void OnCollectionWritten(string[] path, ChangeSet cset, object origin)
        {
            Entries.FirstOrDefault(e => e.PresentationPath.SequenceEqual(path))?.Push(cset, origin);
        }

        internal void OnCollectionChanged(NamespaceEventArgs args)
        {
            Trace(Verbose, "M5323-03: workspace " + args.Code + " " + (args.Path?.ToRootedPath() ?? string.Empty), args.ChangeSet?.ToXml());
            CollectionChanged?.Invoke(this, args);
        }

        private string GetContainer(string uri)
        {
            return Path.Combine(ContainerDirectory, "collections", uri.ToSHA256().To20String());
        }

        private CollectionEntry[] Entries
        {
            get
            {
                lock (_lock)
                {
                    return _entries.ToArray();
                }
            }
        }

        private static bool StartsWith(string[] path, string[] prefix)
        {
            return path.Length >= prefix.Length && prefix.SequenceEqual(path.Take(prefix.Length));
        }

        /// <summary>
        /// A folder above a mount path, the root included: these hold no files of their own.
        /// </summary>
        private bool IsVirtual(string[] path)
        {
            return path.Length == 0 || Entries.Any(e => e.PresentationPath.Length > path.Length && StartsWith(e.PresentationPath, path));
        }

        public ICollectionManagerEntry OpenCollection(IEnumerable<string> path, bool throwOnFail = false)
        {
            string[] names = path.ToArray();
            CollectionEntry result = Entries.Where(e => StartsWith(names, e.PresentationPath)).OrderByDescending(e => e.PresentationPath.Length).FirstOrDefault();
            if (result == null && names.Length >= 2 && names[0] == "~" && ManifestCache.GetEntry(names.Take(2)).Result != null)
            {
                return new PublicationCollectionEntry(this, names[1]);
            }
            if (result == null && throwOnFail)
            {
                throw new FileNotFoundException("E5323-04: no collection holds " + names.ToRootedPath().Quote() + ".");
            }
            result?.Pull();
            return result;
        }

        public ICollectionManagerEntry OpenCollectionURI(string uri)
        {
            uri = CollectionUriValidator.ValidateCollectionURI(uri, false);
            return Entries.FirstOrDefault(e => e.CollectionURI == uri);
        }

        public bool Exists(IEnumerable<string> path)
        {
            return GetStats(out _, path) != null;
        }

        public Change GetStats(string uri)
        {
            string[] path = PathBuilder.Parse(uri.TrimPrefix("dorleria:")).ToArray();
            return GetStats(out _, path) ?? throw new FileNotFoundException("E5323-05: " + path.ToRootedPath().Quote() + " was not found.");
        }

        public Change GetStats(out ICollectionManagerEntry entry, IEnumerable<string> path)
        {
            string[] names = path.ToArray();
            entry = OpenCollection(names);
            if (entry != null)
            {
                return entry.FS.Stats(names.Skip(entry.PresentationPath.Length).ToPath());
            }
            if (IsVirtual(names))
            {
                return new Change { Name = names.LastOrDefault() ?? string.Empty, Kind = names.Length == 0 ? Template.root : Template.directory, Elements = ReadVirtual(names, 1) };
            }
            return null;
        }

        /// <summary>
        /// The names below a folder above mount paths: mount points (with what their collection
        /// holds, to the depth) and the folders on the way to them.
        /// </summary>
        private List<Change> ReadVirtual(string[] path, int depth)
        {
            List<Change> result = new List<Change>();
            if (depth <= 0)
            {
                return result;
            }
            foreach (string name in Entries.Where(e => e.PresentationPath.Length > path.Length && StartsWith(e.PresentationPath, path))
                .Select(e => e.PresentationPath[path.Length]).Distinct().OrderBy(n => n, StringComparer.Ordinal))
            {
                string[] child = path.Append(name).ToArray();
                CollectionEntry entry = Entries.FirstOrDefault(e => e.PresentationPath.SequenceEqual(child));
                result.Add(entry != null
                    ? new Change { Name = name, Kind = Template.root, Elements = depth > 1 ? entry.FS.IO.Read(new ReadOptions(null) { MaximumDepth = depth - 1 }).Elements : new List<Change>() }
                    : new Change { Name = name, Kind = Template.directory, Elements = ReadVirtual(child, depth - 1) });
            }
            return result;
        }

        public ChangeSet Read(ReadOptions options)
        {
            ICollectionManagerEntry entry = OpenCollection(options.Path);
            if (entry != null)
            {
                return entry.FS.IO.Read(new ReadOptions(options.Path.Skip(entry.PresentationPath.Length)) { MaximumDepth = options.MaximumDepth });
            }
            if (IsVirtual(options.Path))
            {
                return new ChangeSet { ChangeTime = DateTime.UtcNow, Elements = ReadVirtual(options.Path, options.MaximumDepth) };
            }
            throw new FileNotFoundException("E5323-05: " + options.Path.ToRootedPath().Quote() + " was not found.");
        }

        /// <summary>
        /// Writes a change set given from the workspace's root: each part goes to the collection
        /// mounted where it lies.
        /// </summary>
        public ChangeSet Write(ChangeSet cset, object origin = null)
        {
            Write(cset.Elements, new string[0], origin);
            cset.ChangeTime = DateTime.UtcNow;
            return cset;
        }

        private void Write(List<Change> changes, string[] path, object origin)
        {
            foreach (Change change in changes)
            {
                string[] own = path.Append(change.Name).ToArray();
                CollectionEntry entry = Entries.FirstOrDefault(e => e.PresentationPath.SequenceEqual(own));
                if (entry != null && change.Kind.IsContainer())
                {
                    entry.FS.IO.Write(new ChangeSet().WithElements(change.Elements), origin);
                }
                else if (entry == null && change.Kind.IsContainer() && IsVirtual(own))
                {
                    Write(change.Elements, own, origin);
                }
                else
                {
                    throw new UnauthorizedAccessException("E5323-06: " + own.ToRootedPath().Quote() + " is not in a writable collection.");
                }
            }
        }

        public Stream OpenRead(IEnumerable<string> path)
        {
            string[] names = path.ToArray();
            Change stats = names.FirstOrDefault() == "~"
                ? new Change { Elements = PublicationCacheManifestSource.Instance.Open(names, this).GetAwaiter().GetResult().Elements }.ExtractChange(names.Skip(2))
                : GetStats(out ICollectionManagerEntry entry, names);
            if (stats == null || !stats.IsFile())
            {
                throw new FileNotFoundException("E5323-07: file " + names.ToRootedPath().Quote() + " was not found.");
            }
            return stats.Content.OpenRead();
        }

        /// <summary>
        /// Mounts the collection at the path: its folder if there is one, else an empty one if
        /// createIf. The mount table keeps the record, persistent ones over a restart.
        /// </summary>
        public ICollectionManagerEntry Mount(string uri, string path, bool persistent, bool createIf, IFileSystemReplication replication)
        {
            uri = CollectionUriValidator.ValidateCollectionURI(uri, true) ?? throw new ArgumentException("E5323-08: collection URI required.");
            string[] names = PathBuilder.Parse(path).ToArray();
            if (names.Length == 0 || names[0] == "~")
            {
                throw new ArgumentException("E5323-09: mount path " + (path ?? string.Empty).Quote() + " cannot hold a collection.");
            }
            CollectionEntry entry;
            lock (_lock)
            {
                CollectionEntry same = _entries.FirstOrDefault(e => e.CollectionURI == uri);
                if (same != null && same.PresentationPath.SequenceEqual(names))
                {
                    return same;
                }
                if (same != null)
                {
                    throw new InvalidOperationException("E5323-10: collection " + uri + " is mounted on " + same.FileName.Quote() + " already.");
                }
                CollectionEntry other = _entries.FirstOrDefault(e => StartsWith(e.PresentationPath, names) || StartsWith(names, e.PresentationPath));
                if (other != null)
                {
                    throw new InvalidOperationException("E5323-11: mount path " + names.ToRootedPath().Quote() + " meets collection " + other.CollectionURI + " on " + other.FileName.Quote() + ".");
                }
                string container = GetContainer(uri);
                if (!Directory.Exists(container))
                {
                    if (!createIf)
                    {
                        throw new FileNotFoundException("E5323-12: collection " + uri + " is not in this workspace.");
                    }
                    Directory.CreateDirectory(container);
                }
                MountTableRecord record = _mounts.Find(uri) ?? new MountTableRecord { CollectionURI = uri, FirstMounted = DateTime.UtcNow };
                record.MountPath = names.ToRootedPath();
                record.MountState = MountState.Mounted;
                record.MountMode = persistent ? MountMode.Persistent : MountMode.Temporary;
                record.ActorUserName = DefaultSecurity?.UserName;
                if (replication != null)
                {
                    record.Repositories = replication.RepositoryBindings.Select(r => r.Location).ToList();
                }
                entry = new CollectionEntry(this, record, container, replication);
                _entries.Add(entry);
                _mounts.Update(record);
            }
            OnCollectionChanged(new NamespaceEventArgs { Path = names.Take(names.Length - 1).ToArray(), Code = "mount" });
            return entry;
        }

        /// <summary>
        /// Takes the collection at the path out of the namespace; its folder stays, and a
        /// persistent record says NotMounted.
        /// </summary>
        public void Unmount(IEnumerable<string> path)
        {
            string[] names = path.ToArray();
            lock (_lock)
            {
                CollectionEntry entry = _entries.FirstOrDefault(e => e.PresentationPath.SequenceEqual(names))
                    ?? throw new FileNotFoundException("E5323-13: no collection is mounted on " + names.ToRootedPath().Quote() + ".");
                entry.IsReady = false;
                _entries.Remove(entry);
                if (entry.Record.MountMode == MountMode.Persistent)
                {
                    entry.Record.MountState = MountState.NotMounted;
                    _mounts.Update(entry.Record);
                }
                else
                {
                    _mounts.Remove(entry.Record);
                }
            }
            OnCollectionChanged(new NamespaceEventArgs { Path = names.Take(names.Length - 1).ToArray(), Code = "unmount" });
        }

        /// <summary>
        /// Deletes the file or folder at the path, in a writable collection; a collection's root
        /// is unmounted.
        /// </summary>
        public void Delete(IEnumerable<string> path)
        {
            string[] names = path.ToArray();
            CollectionEntry entry = OpenCollection(names) as CollectionEntry;
            if (entry == null)
            {
                throw new UnauthorizedAccessException("E5323-06: " + names.ToRootedPath().Quote() + " is not in a writable collection.");
            }
            if (names.Length == entry.PresentationPath.Length)
            {
                Unmount(names);
            }
            else if (!entry.IsWritable)
            {
                throw new UnauthorizedAccessException("E5323-06: " + names.ToRootedPath().Quote() + " is not in a writable collection.");
            }
            else
            {
                entry.Namespace.Delete(names.Skip(entry.PresentationPath.Length).ToPath());
            }
        }

        public static string BuildWorkspaceURI(ISecurityContext security, string selector)
        {
            return "cfs:workspace:" + Uri.EscapeDataString(security.UserName) + (selector == null ? string.Empty : "/" + selector);
        }

        public bool IsInventoryAvailable => OpenCollection(InventoryPath)?.PresentationPath.Length == InventoryPath.Length;

        public bool CanInventoryBeMounted => DefaultSecurity != null && !Entries.Any(e => StartsWith(e.PresentationPath, InventoryPath));

        /// <summary>
        /// Mounts the user's own collection at <c>@</c>, and writes the user's contact there when
        /// it is missing: a UserManifest and the certificate.
        /// </summary>
        public Task Mount()
        {
            ISecurityContext security = DefaultSecurity ?? throw new InvalidOperationException("E5323-14: the inventory needs a user.");
            Mount(BuildWorkspaceURI(security, null), InventoryPath.ToRootedPath(), true, true, null);
            string[] contact = new[] { "@", "contacts" }.Concat(PathBuilder.Parse(security.UserName)).ToArray();
            if (!Exists(contact.Append("manifest.xml")))
            {
                IPublicationManifestTemplate manifest = XmlManifestFactory.Create(ManifestKind.UserManifest.ToString());
                manifest.SetPropertyText("UPN", security.UserName, false);
                manifest.SetPropertyText("CommonName", security.CommonName, false);
                manifest.SetPropertyText("DisplayName", security.CommonName, false);
                manifest.ValidateSchema();
                using (DORLERIAStream stream = new DORLERIAStream())
                {
                    manifest.Save(stream);
                    Write(ChangeSetFactory.CreateChangeSet()
                        .WithElement(ChangeSetFactory.File("manifest.xml", new DORLERIA4260Content(null, stream.PersistedLocator)))
                        .WithElement(ChangeSetFactory.File("certificate.cer", new DORLERIA4260Content(null, security.GetEncodedCertificate())))
                        .PrependPath(contact));
                }
            }
            return Task.CompletedTask;
        }

        public bool TryGetService<T>(out T service)
        {
            lock (_lock)
            {
                if (_services.TryGetValue(typeof(T), out object found))
                {
                    service = (T)found;
                    return true;
                }
            }
            if (typeof(T) == typeof(IInventoryManager) && IsInventoryAvailable)
            {
                service = (T)(object)new InventoryManager(this);
                return true;
            }
            if (this is T self)
            {
                service = self;
                return true;
            }
            service = default;
            return false;
        }

        public T TryGetService<T>()
        {
            TryGetService(out T service);
            return service;
        }

        public void GetService<T>(out T service)
        {
            if (!TryGetService(out service))
            {
                throw new InvalidOperationException("E5323-15: service " + typeof(T).Name + " is not available in this workspace.");
            }
        }

        public T GetService<T>()
        {
            GetService(out T service);
            return service;
        }

        public T GetExtension<T>(Func<IWorkspaceServices, T> factory)
        {
            lock (_lock)
            {
                if (!_services.TryGetValue(typeof(T), out object found))
                {
                    _services[typeof(T)] = found = factory(this);
                }
                return (T)found;
            }
        }

        void ICollectionManagerClients.Dispatch(ClientStatusEventArgs args)
        {
            Trace(true, "M5323-16: client status " + args.StatusCode + " (" + args.SessionState + ").");
        }

        public void Dispose()
        {
            ((IDisposable)_services[typeof(INotificationStore)]).Dispose();
        }
    }
}
