namespace Applications.Chat.Data
{
    /// <summary>
    /// Records stays null until assigned; no empty list is made.
    /// </summary>
    public class ChangeNotificationCollection
    {
        public List<ChangeNotificationRecord> Records;
    }
}
