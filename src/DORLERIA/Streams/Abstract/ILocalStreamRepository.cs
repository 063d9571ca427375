using DORLERIA.Streams.Data;

namespace DORLERIA.Streams.Abstract
{
    public interface ILocalStreamRepository
    {
        /// <summary>
        /// The key is the content's SHA-256, as InstallStreamAsync returns it.
        /// </summary>
        Stream ReadFile(byte[] key);

        Task<CacheInstallResult> InstallStreamAsync(Stream stream);
    }
}
