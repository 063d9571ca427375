namespace DORLERIA.Notifications
{
    /// <summary>
    /// A notification as the notification store keeps it.
    /// </summary>
    public class NotificationRecord : INotificationInfo
    {
        public string Kind { get; set; }

        public string Instance { get; set; }

        public string Content { get; set; }

        public string Actions { get; set; }

        public string Header { get; set; }

        public string Body { get; set; }

        public DateTime EventTime { get; set; }

        public NotificationReceiptStatus Status { get; set; }

        /// <summary>
        /// Parameters is typed as object, so the store writes its type name into the JSON and reads
        /// it back with that type.
        /// </summary>
        public object Parameters { get; set; }
    }
}
