namespace Applications.Chat.Data
{
    /// <summary>
    /// A changed item, by its rooted workspace path.
    /// </summary>
    public class ChangeNotificationRecord
    {
        public string URI;

        public ChangeNotificationRecord(string uri)
        {
            URI = uri;
        }
    }
}
