namespace DORLERIA.Security
{
    /// <summary>
    /// What a repository keeps of a collection's security.
    /// </summary>
    public interface ICollectionSecurity
    {
        string CollectionURI { get; }
    }
}
