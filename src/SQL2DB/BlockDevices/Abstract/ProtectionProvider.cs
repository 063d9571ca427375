/*
 * Base class for block-device protection schemes that create an encrypt or decrypt transform for a
 * file offset. It also provides debug tracing, a runtime check helper and the standard dispose
 * pattern.
 */
using System.Security.Cryptography;

using Common;

namespace SQL2DB.BlockDevices.Abstract
{
    public abstract class ProtectionProvider : IDisposable
    {
        public abstract int BlockSize { get; }

        /// <summary>
        /// Derived classes return a transform matching the given file offset.
        /// </summary>
        public abstract ICryptoTransform CreateDecryptor(long fileoffset);
        public abstract ICryptoTransform CreateEncryptor(long fileoffset);

        public long SeedingOffset { get; set; }

        protected void Trace(bool condition, string message, params object[] data)
        => condition.Then(()
            => Log.CreateDebug()
                .WithHeader("[{0,-30}] {1}", this, message)
                .WithData(data)
                .Submit());
        protected void Check(bool condition, string message)
        => RuntimeChecking.Check(condition, message);

        /// <summary>
        /// Calls Dispose(true) and suppresses finalization; derived classes release their resources
        /// by overriding Dispose(bool).
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

}
