using Common;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;

namespace DORLERIA.Streams
{
    /// <summary>
    /// Contents kept on the local disk by their SHA-256, a file each named by its Base32.
    /// </summary>
    public class LocalStreamRepository : ILocalStreamRepository
    {
        private readonly string _directory;

        public LocalStreamRepository(string directory)
        {
            _directory = directory;
        }

        public override string ToString()
        {
            return GetType().Name + " " + _directory;
        }

        public Stream ReadFile(byte[] key)
        {
            string file = Path.Combine(_directory, key.ToBase32());
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("E5326-02: stream " + key.ToBase32() + " is not in the local stream repository.");
            }
            return File.OpenRead(file);
        }

        public async Task<CacheInstallResult> InstallStreamAsync(Stream stream)
        {
            // The whole stream is buffered in memory so it can be hashed before anything is
            // written.
            MemoryStream content = new MemoryStream();
            await stream.CopyToAsync(content);
            byte[] key = content.ToArray().ToSHA256();
            // Creates the directory on the first install.
            Directory.CreateDirectory(_directory);
            string file = Path.Combine(_directory, key.ToBase32());
            // Written under a unique temporary name and then moved over the final name, so a
            // reader never sees a partial file and the same content installed twice overwrites
            // itself.
            string temporary = file + "." + Guid.NewGuid().ToString("N");
            await File.WriteAllBytesAsync(temporary, content.ToArray());
            File.Move(temporary, file, true);
            return new CacheInstallResult { StreamKey = key };
        }
    }
}
