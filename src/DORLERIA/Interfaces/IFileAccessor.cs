namespace DORLERIA.Interfaces
{
    /// <summary>
    /// A file opened for a task and closed after it; exclusive shuts out other openers meanwhile.
    /// </summary>
    public interface IFileAccessor
    {
        string FileName { get; }

        Stream Content { get; }

        bool IsOpen { get; }

        Task Open(bool exclusive);

        Task Close();
    }
}
