namespace Applications.Chat.Data
{
    /// <summary>
    /// A row of a listing.
    /// </summary>
    public class ChatItemData
    {
        /// <summary>
        /// Listings filter and sort by these field names. Renaming a field changes which property
        /// and sorting keys callers may pass.
        /// </summary>
        public string Name;
        public string DisplayName;
        public string URI;
        public string ContentType;
        public string IconRID;
        public string Author;
        public string FileSizeRID;
        public bool IsContainer;
        public long FileSize;
        public DateTime ChangeTime;
        public List<object> Actions;
    }
}
