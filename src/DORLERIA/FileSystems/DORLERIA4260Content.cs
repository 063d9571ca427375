using DORLERIA.Changes;

namespace DORLERIA.FileSystems
{
    /// <summary>
    /// File content found by its locator: the bytes themselves, or a path relative to the
    /// namespace's folder.
    /// </summary>
    public class DORLERIA4260Content : IStreamContent
    {
        private readonly DORLERIA4260Namespace _ns;

        private readonly object _locator;

        public DORLERIA4260Content(DORLERIA4260Namespace ns, object locator)
        {
            _ns = ns;
            _locator = locator;
        }

        private string FullPath => Path.Combine(_ns.ContainerFile, (string)_locator);

        public long? FileSize => _locator is byte[] bytes ? bytes.Length : new FileInfo(FullPath).Length;

        public Stream OpenRead()
        {
            return _locator is byte[] bytes ? new MemoryStream(bytes, false) : File.OpenRead(FullPath);
        }
    }
}
