namespace DORLERIA.Collections.Data
{
    public class MountTableQuery
    {
        /// <summary>
        /// Null selects every record; otherwise it is validated before matching.
        /// </summary>
        public string CollectionURI;
    }
}
