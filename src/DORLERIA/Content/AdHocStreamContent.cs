using DORLERIA.Changes;

namespace DORLERIA.Content
{
    /// <summary>
    /// File content the caller made in a stream. A seekable one is taken from its start and
    /// can be read as often as needed; another can be read once, its size unknown.
    /// </summary>
    public class AdHocStreamContent : IStreamContent
    {
        private readonly Stream _stream;

        private readonly byte[] _bytes;

        public AdHocStreamContent(Stream stream, bool seekable)
        {
            if (seekable)
            {
                MemoryStream copy = new MemoryStream();
                stream.Position = 0;
                stream.CopyTo(copy);
                _bytes = copy.ToArray();
            }
            else
            {
                _stream = stream;
            }
        }

        public long? FileSize => _bytes?.Length;

        public Stream OpenRead()
        {
            return _bytes != null ? new MemoryStream(_bytes, false) : _stream;
        }
    }
}
