using System.IO;
using System.Security.Cryptography;

namespace Security.Streams
{
    /// <summary>
    /// A write-only stream that hashes what is written with SHA-256 and passes it on to the inner
    /// stream, if there is one.
    /// </summary>
    public class SHA256DigestWriteStream : Stream
    {
        private readonly Stream _inner;

        private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        private long _length;

        public SHA256DigestWriteStream(Stream inner)
        {
            _inner = inner;
        }

        /// <summary>
        /// GetCurrentHash does not reset the hash. Each call covers every byte written so far, and
        /// writing may go on.
        /// </summary>
        public byte[] GetDigest()
        {
            return _hash.GetCurrentHash();
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => _length;

        public override long Position
        {
            get => _length;
            set => throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // The bytes are hashed before the inner write. If that write throws, the digest
            // includes them but Length does not.
            _hash.AppendData(buffer, offset, count);
            _inner?.Write(buffer, offset, count);
            // Length and Position count the bytes written, with or without an inner stream.
            _length += count;
        }

        public override void Flush()
        {
            _inner?.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>
        /// Only the hash is disposed. The inner stream is left open.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _hash.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
