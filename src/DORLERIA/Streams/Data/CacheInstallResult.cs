namespace DORLERIA.Streams.Data
{
    public class CacheInstallResult
    {
        /// <summary>
        /// The SHA-256 of the content, by which it is read back.
        /// </summary>
        public byte[] StreamKey;
    }
}
