namespace CFS.Commands.Database.Parameters
{
    public class RecordSetFilteringParameters
    {
        public List<RecordSetFilterArgument> Filters = new List<RecordSetFilterArgument>();

        /// <summary>
        /// Appends, so duplicates stay; returning this lets calls chain, as in WithFilter(a,
        /// x).WithFilter(b, y).
        /// </summary>
        public RecordSetFilteringParameters WithFilter(string property, string condition)
        {
            Filters.Add(new RecordSetFilterArgument { Property = property, Condition = condition });
            return this;
        }
    }
}
