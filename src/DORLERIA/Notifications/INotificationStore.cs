namespace DORLERIA.Notifications
{
    public interface INotificationStore
    {
        /// <summary>
        /// The notifications kept, those whose <c>Status</c> and <c>Kind</c> match the values
        /// given.
        /// </summary>
        Task<IEnumerable<INotificationInfo>> ReadNotifications(Dictionary<string, string> parameters);

        /// <summary>
        /// True when a notification kept changed its status.
        /// </summary>
        Task<bool> SetReceiptStatus(string kind, string instance, NotificationReceiptStatus status);
    }
}
