namespace DORLERIA.Notifications
{
    /// <summary>
    /// Turns a raised notification into what the user is shown.
    /// </summary>
    public interface INotificationAcquirer
    {
        Task<INotificationInfo[]> GetInfo(NotificationEventArgs args);
    }
}
