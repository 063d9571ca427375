namespace DORLERIA.Repositories.Data
{
    /// <summary>
    /// What a repository keeps of a shared collection when it is created: its URI, its owner
    /// and the kind of its manifest.
    /// </summary>
    public class CollectionRecord
    {
        public string CollectionURI;

        public string Owner;

        public string ManifestKind;

        public DateTime Created;
    }
}
