namespace DORLERIA.Notifications
{
    /// <summary>
    /// A notification as the user is shown it.
    /// </summary>
    public interface INotificationInfo
    {
        string Kind { get; }

        string Instance { get; }

        string Content { get; }

        string Actions { get; }

        string Header { get; }

        string Body { get; }

        DateTime EventTime { get; }

        NotificationReceiptStatus Status { get; }

        object Parameters { get; }
    }
}
