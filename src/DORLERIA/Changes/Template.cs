namespace DORLERIA.Changes
{
    /// <summary>
    /// The kind of a change: the root of a namespace or collection, a folder, or a file.
    /// </summary>
    public enum Template
    {
        undefined,
        root,
        directory,
        file
    }
}
