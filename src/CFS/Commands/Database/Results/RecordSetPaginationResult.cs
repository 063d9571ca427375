namespace CFS.Commands.Database.Results
{
    /// <summary>
    /// Plain fields; nothing here ties Total to Skip or Top.
    /// </summary>
    public class RecordSetPaginationResult
    {
        public int Skip;
        public int Top;
        public int Total;
    }
}
