namespace DORLERIA.Streams
{
    /// <summary>
    /// A stream written in memory; PersistedLocator is a copy of what it holds, which file
    /// content can take as its locator.
    /// </summary>
    public class DORLERIAStream : MemoryStream
    {
        public byte[] PersistedLocator => ToArray();
    }
}
