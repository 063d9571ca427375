namespace DORLERIA.Notifications.Abstract
{
    public abstract class NotificationInfoBase : INotificationInfo
    {
        protected NotificationInfoBase(NotificationEventArgs args)
        {
            Kind = args.Kind;
            Instance = args.Instance?.ToString();
            Content = args.Content?.ToString();
            // EventTime is taken in UTC when this object is built, not read from the event
            // arguments.
            EventTime = DateTime.UtcNow;
            // Every notification starts Unseen; only the store's kept records change status later.
            Status = NotificationReceiptStatus.Unseen;
        }

        public string Kind { get; }

        public string Instance { get; }

        public string Content { get; }

        public DateTime EventTime { get; }

        public NotificationReceiptStatus Status { get; }

        public abstract string Header { get; }

        public abstract string Body { get; }

        public abstract string Actions { get; }

        /// <summary>
        /// True: the notification store keeps it until the user has seen it.
        /// </summary>
        public virtual bool ShouldCapture => false;

        public virtual object Parameters => null;
    }
}
