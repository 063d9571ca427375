namespace Applications.Chat.Data
{
    /// <summary>
    /// A menu as command names separated by blanks, "-" between groups.
    /// </summary>
    public class ActionCommandIDList
    {
        public string SList;
    }
}
