namespace DORLERIA.FileSystems
{
    /// <summary>
    /// The repositories a collection is kept in step with.
    /// </summary>
    public interface IFileSystemReplication
    {
        IEnumerable<IRepositoryLocator> RepositoryBindings { get; }
    }
}
