namespace DORLERIA.Changes
{
    /// <summary>
    /// The content of a file change; FileSize is null where it is not known beforehand.
    /// </summary>
    public interface IStreamContent
    {
        long? FileSize { get; }

        Stream OpenRead();
    }
}
