using DORLERIA.Collections.Data;
using DORLERIA.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DORLERIA.Collections
{
    /// <summary>
    /// The workspace's mount records, kept in <c>mounts.json</c>; temporary mounts do not
    /// outlive the program.
    /// </summary>
    public class MountTable : IMountManager
    {
        /// <summary>
        /// Enums are written as names, so reordering MountState or MountMode keeps saved files
        /// readable.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            Converters = { new StringEnumConverter() }
        };

        private readonly object _lock = new object();

        private readonly string _file;

        private readonly DORLERIAWorkspace _workspace;

        private readonly List<MountTableRecord> _records;

        public MountTable(string file, DORLERIAWorkspace workspace)
        {
            _file = file;
            _workspace = workspace;
            // A missing file or a JSON null gives an empty table.
            _records = File.Exists(file)
                ? JsonConvert.DeserializeObject<List<MountTableRecord>>(File.ReadAllText(file), Settings) ?? new List<MountTableRecord>()
                : new List<MountTableRecord>();
            // Temporary mounts are dropped only in memory; the file still holds them until the
            // next save.
            _records.RemoveAll(r => r.MountMode == MountMode.Temporary);
        }

        public override string ToString()
        {
            return GetType().Name + " " + _file;
        }

        internal MountTableRecord[] Records
        {
            get
            {
                lock (_lock)
                {
                    // A copy of the list, so callers enumerate without holding the lock; the
                    // records themselves are shared.
                    return _records.ToArray();
                }
            }
        }

        internal MountTableRecord Find(string uri)
        {
            lock (_lock)
            {
                // Ordinal match on the URI; the first record wins if several share it.
                return _records.FirstOrDefault(r => r.CollectionURI == uri);
            }
        }

        /// <summary>
        /// Adds the record unless it is there, and saves the table.
        /// </summary>
        internal void Update(MountTableRecord record)
        {
            lock (_lock)
            {
                // Contains uses the record's Equals, so a held record edited in place is saved,
                // not added twice.
                if (!_records.Contains(record))
                {
                    _records.Add(record);
                }
                // Saved even when nothing was added, so in-place edits of a held record reach the
                // file.
                Save();
            }
        }

        internal void Remove(MountTableRecord record)
        {
            lock (_lock)
            {
                _records.Remove(record);
                // Saved even when the record was not in the table.
                Save();
            }
        }

        private void Save()
        {
            // Callers hold _lock; the whole list is rewritten on each call.
            File.WriteAllText(_file, JsonConvert.SerializeObject(_records, Settings));
        }

        /// <summary>
        /// The records of the query's collection, all for no query; a mounted collection's
        /// record takes the kind, name and description of its manifest.
        /// </summary>
        public Task<IEnumerable<MountTableRecord>> ReadMountRecords(MountTableQuery query)
        {
            string uri = Validation.CollectionUriValidator.ValidateCollectionURI(query?.CollectionURI, false);
            // Null is tested on the query's own URI, while records are matched against the
            // validated form.
            MountTableRecord[] result = Records.Where(r => query?.CollectionURI == null || r.CollectionURI == uri).ToArray();
            foreach (MountTableRecord record in result.Where(r => r.MountState == MountState.Mounted))
            {
                // The fields are written into the shared record objects outside the lock, so
                // Records and the next save see them.
                IPublicationManifest manifest = _workspace.OpenCollectionURI(record.CollectionURI)?.Manifest;
                // A collection that cannot be opened or has no manifest keeps its stored fields.
                if (manifest != null)
                {
                    record.ManifestKind = manifest.ManifestKindText;
                    record.DisplayName = manifest.DisplayName;
                    record.Description = manifest.Description;
                }
            }
            return Task.FromResult<IEnumerable<MountTableRecord>>(result);
        }
    }
}
