using DORLERIA.Notifications.Abstract;
using Newtonsoft.Json;

namespace DORLERIA.Notifications
{
    /// <summary>
    /// Keeps, in <c>notifications.json</c>, the notifications raised that ask to be kept, one
    /// for each kind and instance.
    /// </summary>
    public class NotificationStore : INotificationStore, IDisposable
    {
        /// <summary>
        /// TypeNameHandling.Auto writes a type name wherever a value's type differs from its
        /// declared type; Parameters needs this to come back as the type it was saved with.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            TypeNameHandling = TypeNameHandling.Auto
        };

        private readonly object _lock = new object();

        private readonly string _file;

        private readonly List<NotificationRecord> _records;

        public NotificationStore(string file)
        {
            _file = file;
            // A missing file, or a file holding JSON null, starts the store with an empty list.
            _records = File.Exists(file)
                ? JsonConvert.DeserializeObject<List<NotificationRecord>>(File.ReadAllText(file), Settings) ?? new List<NotificationRecord>()
                : new List<NotificationRecord>();
            // The handler stays registered until Dispose removes it.
            NotificationDispatcher.AppEvent += OnAppEvent;
        }

        public override string ToString()
        {
            return GetType().Name + " " + _file;
        }

        private void OnAppEvent(object sender, INotificationInfo info)
        {
            // Only NotificationInfoBase instances whose ShouldCapture is true are kept.
            if (!(info is NotificationInfoBase capture && capture.ShouldCapture))
            {
                return;
            }
            lock (_lock)
            {
                // One record per kind and instance: a later notification with the same pair is
                // dropped, even if its content differs.
                if (_records.Any(r => r.Kind == info.Kind && r.Instance == info.Instance))
                {
                    return;
                }
                _records.Add(new NotificationRecord
                {
                    Kind = info.Kind,
                    Instance = info.Instance,
                    Content = info.Content,
                    Actions = info.Actions,
                    Header = info.Header,
                    Body = info.Body,
                    EventTime = info.EventTime,
                    Status = info.Status,
                    Parameters = info.Parameters
                });
                // The whole file is rewritten inside the lock, so two saves never interleave.
                Save();
            }
        }

        private void Save()
        {
            File.WriteAllText(_file, JsonConvert.SerializeObject(_records, Settings));
        }

        public Task<IEnumerable<INotificationInfo>> ReadNotifications(Dictionary<string, string> parameters)
        {
            // A missing key means no filter on it; Status is matched against the member name, such
            // as "Unseen".
            parameters.TryGetValue("Status", out string status);
            parameters.TryGetValue("Kind", out string kind);
            lock (_lock)
            {
                return Task.FromResult<IEnumerable<INotificationInfo>>(_records
                    .Where(r => (status == null || r.Status.ToString() == status) && (kind == null || r.Kind == kind))
                    .ToList());
            }
        }

        public Task<bool> SetReceiptStatus(string kind, string instance, NotificationReceiptStatus status)
        {
            lock (_lock)
            {
                // Only records whose status actually changes count, so the result is false and the
                // file is untouched when nothing changed.
                List<NotificationRecord> found = _records.Where(r => r.Kind == kind && r.Instance == instance && r.Status != status).ToList();
                found.ForEach(r => r.Status = status);
                if (found.Count > 0)
                {
                    Save();
                }
                return Task.FromResult(found.Count > 0);
            }
        }

        public void Dispose()
        {
            NotificationDispatcher.AppEvent -= OnAppEvent;
        }
    }
}
