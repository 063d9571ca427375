namespace CFS.Commands
{
    /// <summary>
    /// A result that lists records of type T; T gives the columns of its descriptor.
    /// </summary>
    public abstract class RecordSource<T>
    {
        public abstract IEnumerable<object> GetRecords();
    }
}
