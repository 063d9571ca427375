namespace CFS.Commands.Database.Parameters
{
    /// <summary>
    /// Public fields with no defaults; Condition is kept as given, not parsed here.
    /// </summary>
    public class RecordSetFilterArgument
    {
        public string Property;
        public string Condition;
    }
}
