namespace DORLERIA.Interfaces
{
    public class ReadOptions
    {
        public string[] Path;

        /// <summary>
        /// How many levels below Path are read: 1 gives its elements only.
        /// </summary>
        public int MaximumDepth = 1;

        public ReadOptions(IEnumerable<string> path)
        {
            Path = (path ?? Enumerable.Empty<string>()).ToArray();
        }
    }
}
