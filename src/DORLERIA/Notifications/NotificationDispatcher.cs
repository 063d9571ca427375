using Common;

namespace DORLERIA.Notifications
{
    /// <summary>
    /// Raises notifications in the program: RawEvent for each one raised, and AppEvent for each
    /// info the acquirers registered for its kind make of it.
    /// </summary>
    public static class NotificationDispatcher
    {
        private static readonly List<(INotificationAcquirer acquirer, string kind)> Acquirers = new List<(INotificationAcquirer, string)>();

        public static event EventHandler<NotificationEventArgs> RawEvent;

        public static event EventHandler<INotificationInfo> AppEvent;

        /// <summary>
        /// The acquirer is asked about notifications of the kind: a kind ending in <c>*</c>
        /// takes all that start with what comes before it.
        /// </summary>
        public static void RegisterAcquirer(INotificationAcquirer acquirer, string kind, bool unregister = false)
        {
            lock (Acquirers)
            {
                Acquirers.Remove((acquirer, kind));
                if (!unregister)
                {
                    Acquirers.Add((acquirer, kind));
                }
            }
        }

        public static async Task Raise(string kind, string instance = null)
        {
            NotificationEventArgs args = new NotificationEventArgs { Kind = kind, Instance = instance };
            RawEvent?.Invoke(null, args);
            foreach (INotificationInfo info in await GetInfo(args))
            {
                AppEvent?.Invoke(null, info);
            }
        }

        /// <summary>
        /// What the acquirers make of a notification of the kind, without raising it.
        /// </summary>
        public static Task<INotificationInfo[]> Translate(string kind)
        {
            return GetInfo(new NotificationEventArgs { Kind = kind });
        }

        private static async Task<INotificationInfo[]> GetInfo(NotificationEventArgs args)
        {
            INotificationAcquirer[] acquirers;
            lock (Acquirers)
            {
                acquirers = Acquirers.Where(a => a.kind.EndsWith("*") ? args.Kind.StartsWith(a.kind.TrimEnd('*'), StringComparison.Ordinal) : a.kind == args.Kind)
                    .Select(a => a.acquirer).Distinct().ToArray();
            }
            List<INotificationInfo> result = new List<INotificationInfo>();
            foreach (INotificationAcquirer acquirer in acquirers)
            {
                try
                {
                    result.AddRange(await acquirer.GetInfo(args) ?? new INotificationInfo[0]);
                }
                catch (Exception x)
                {
                    Log.CreateWarning().WithHeader("W5326-01: notification acquirer {0} failed on {1}: {2}", acquirer, args.Kind, x.Message).Submit();
                }
            }
            return result.ToArray();
        }
    }
}
