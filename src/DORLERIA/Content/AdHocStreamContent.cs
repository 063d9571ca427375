using DORLERIA.Changes;

namespace DORLERIA.Content
{
    /// <summary>
    /// File content held in a stream the caller made; a seekable one is read from its start
    /// each time and knows its size.
    /// </summary>
    public class AdHocStreamContent : IStreamContent
    {
        private readonly Stream _stream;

        private readonly bool _seekable;

        public AdHocStreamContent(Stream stream, bool seekable)
        {
            _stream = stream;
            _seekable = seekable;
        }

        public long? FileSize => _seekable ? _stream.Length : null;

        public Stream OpenRead()
        {
            if (_seekable)
            {
                _stream.Position = 0;
            }
            return _stream;
        }
    }
}
