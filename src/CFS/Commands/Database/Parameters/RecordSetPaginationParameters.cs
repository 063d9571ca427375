namespace CFS.Commands.Database.Parameters
{
    /// <summary>
    /// Plain fields; nothing here checks Skip or Top for range.
    /// </summary>
    public class RecordSetPaginationParameters
    {
        public int Skip;
        public int Top;
        public string SortingKey;
        public bool SortDescending;
    }
}
