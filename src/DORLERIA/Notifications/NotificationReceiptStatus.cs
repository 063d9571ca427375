namespace DORLERIA.Notifications
{
    /// <summary>
    /// Store filters compare the status by its member name, such as "Unseen".
    /// </summary>
    public enum NotificationReceiptStatus
    {
        Unseen,
        Received
    }
}
