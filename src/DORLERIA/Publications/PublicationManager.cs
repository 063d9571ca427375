using Common;
using CUBE4265;
using CUBE4265.Data;
using DORLERIA.Manifest;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using Newtonsoft.Json;

namespace DORLERIA.Publications
{
    /// <summary>
    /// The publications the user made, and what their repositories report of others.
    /// The user's own are kept in <c>publications.json</c> of the local cache folder.
    /// </summary>
    public class PublicationManager : IPublicationManager
    {
        public const string HeaderContentType = "dorleria/publication";

        public const string ReportContentType = "dorleria/publication-report";

        private readonly ICollectionManager _workspace;

        private readonly object _lock = new object();

        private List<PublicationStatusRecord> _records;

        public PublicationManager(ICollectionManager workspace)
        {
            _workspace = workspace;
        }

        public override string ToString()
        {
            return GetType().Name;
        }

        private static string FileName => Path.Combine(RepositoryManager.Instance.LocalCacheDirectory, "publications.json");

        /// <summary>
        /// The records kept, read once; those given out are the ones later reports add to.
        /// </summary>
        private List<PublicationStatusRecord> Records
        {
            get
            {
                if (_records == null)
                {
                    _records = File.Exists(FileName) ? JsonConvert.DeserializeObject<List<PublicationStatusRecord>>(File.ReadAllText(FileName)) ?? new List<PublicationStatusRecord>() : new List<PublicationStatusRecord>();
                }
                return _records;
            }
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            File.WriteAllText(FileName, JsonConvert.SerializeObject(Records, Formatting.Indented));
        }

        /// <summary>
        /// Keeps the record of a publication the user made; one of the same identifier is
        /// updated, its history kept.
        /// </summary>
        public void Register(PublicationStatusRecord record)
        {
            lock (_lock)
            {
                PublicationStatusRecord found = Records.FirstOrDefault(r => r.PublicationIdentifier == record.PublicationIdentifier);
                if (found != null)
                {
                    record.History = found.History;
                    Records.Remove(found);
                }
                record.History ??= new List<PublicationHistoryRecord>();
                Records.Add(record);
                Save();
            }
        }

        /// <summary>
        /// The user's own records of publications of the kind by the author.
        /// </summary>
        internal List<PublicationStatusRecord> GetRecords(ManifestKind kind, string author)
        {
            lock (_lock)
            {
                return Records.Where(r => r.ManifestKind == kind && r.Author == author).ToList();
            }
        }

        /// <summary>
        /// The repositories to ask of a publication not the user's: the default one and those
        /// searched.
        /// </summary>
        internal static async Task<List<IRepositoryLocator>> GetSearchRepositories(ICollectionManager workspace)
        {
            List<IRepositoryLocator> result = new List<IRepositoryLocator> { workspace.DefaultRepository };
            if (workspace.TryGetService(out IRepositoryPreferences preferences))
            {
                result.AddRange(await preferences.GetSearchRepositories());
            }
            return result.Where(r => r != null).Distinct().ToList();
        }

        /// <summary>
        /// Reports the event on the publication where it is published (the default repository
        /// when unknown), and adds it to its history.
        /// </summary>
        public async Task<PublicationStatusResult> Report(string pid, PublicationEventKind kind, PublicationReportParameters parameters)
        {
            PublicationStatusRecord record = await Search(pid);
            PublicationHistoryRecord report = new PublicationHistoryRecord
            {
                EventKind = kind,
                Actor = parameters.Actor,
                ManifestKind = parameters.ManifestKind,
                References = parameters.References,
                EventTime = DateTime.UtcNow
            };
            List<IRepositoryLocator> locators = (record?.Repositories ?? new List<string>()).Select(RepositoryManager.Lookup).Where(r => r != null).ToList();
            if (locators.Count == 0)
            {
                locators.Add(_workspace.DefaultRepository ?? throw new InvalidOperationException("E5316-03: no repository to report on " + pid.Quote() + "."));
            }
            byte[] content = CUBE4265Factory.GetSerializer().SerializeToArray(report);
            foreach (IRepositoryLocator locator in locators)
            {
                await locator.AttachSigned(_workspace.DefaultSecurity, pid.ToSHA256(), ReportContentType, content);
            }
            if (record == null)
            {
                return new PublicationStatusResult { PublicationIdentifier = pid, History = new List<PublicationHistoryRecord> { report } };
            }
            lock (_lock)
            {
                record.History.Add(report);
                if (Records.Contains(record))
                {
                    Save();
                }
            }
            return new PublicationStatusResult { PublicationIdentifier = pid, History = record.History };
        }

        /// <summary>
        /// The user's own record of the publication, else what the repositories searched hold
        /// under its key: the header and the reports, oldest first. Null when none has it.
        /// <c>cfs:user:&lt;name&gt;</c> finds the newest user manifest the user of the name
        /// (qualified or common) published.
        /// </summary>
        public async Task<PublicationStatusRecord> Search(string uri)
        {
            lock (_lock)
            {
                PublicationStatusRecord own = Records.FirstOrDefault(r => r.PublicationIdentifier == uri);
                if (own != null)
                {
                    return own;
                }
            }
            foreach (IRepositoryLocator locator in await GetSearchRepositories(_workspace))
            {
                try
                {
                    byte[] key = uri.ToSHA256();
                    PublicationManifestHeader header = (await locator.QueryAll(_workspace.DefaultSecurity, key, HeaderContentType))
                        .Select(a => CUBE4265Factory.GetSerializer().DeserializeFromBuffer<PublicationManifestHeader>(a.Content))
                        .FirstOrDefault(h => h.PublicationIdentifier == uri || h.Kind == nameof(ManifestKind.UserManifest)
                            && (uri == "cfs:user:" + h.Author || uri == "cfs:user:" + h.Author?.Split('/')[0]));
                    if (header == null)
                    {
                        continue;
                    }
                    List<AttachResult> reports = await locator.QueryAll(_workspace.DefaultSecurity, key, ReportContentType);
                    return new PublicationStatusRecord
                    {
                        PublicationIdentifier = uri,
                        ManifestKind = Enum.TryParse(header.Kind, out ManifestKind kind) ? kind : ManifestKind.Unknown,
                        DisplayName = header.DisplayName,
                        Description = header.Description,
                        Author = header.Author,
                        ContentKey = header.ContentKey,
                        Repositories = new List<string> { locator.Location },
                        History = reports.AsEnumerable().Reverse().Select(a => CUBE4265Factory.GetSerializer().DeserializeFromBuffer<PublicationHistoryRecord>(a.Content)).ToList()
                    };
                }
                catch (Exception x)
                {
                    Log.CreateWarning().WithHeader("W5316-04: repository {0} was not searched for {1}: {2}", locator.Location, uri, x.Message).Submit();
                }
            }
            return null;
        }
    }
}
