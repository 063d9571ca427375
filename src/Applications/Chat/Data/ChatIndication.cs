namespace Applications.Chat.Data
{
    /// <summary>
    /// Both fields are plain text holders and stay null until set.
    /// </summary>
    public class ChatIndication
    {
        public string CssClass;
        public string Content;
    }
}
