namespace DORLERIA.Security
{
    /// <summary>
    /// Plain holder tying a collection URI to its owner and repository URI.
    /// </summary>
    public class CollectionSecurity : ICollectionSecurity
    {
        public string CollectionURI { get; set; }

        public string Owner { get; set; }

        public string RepositoryURI { get; set; }
    }
}
