/*
 * Holds the path segments handed to a manifest reader.
 */
namespace Applications.Chat.Manifest
{
    public class ManifestReaderParameters
    {
        public string[] Path;
        public ManifestReaderParameters()
        {
        }
    }
}
