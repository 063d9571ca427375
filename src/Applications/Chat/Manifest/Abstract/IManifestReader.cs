using Applications.Chat.Data;

namespace Applications.Chat.Manifest.Abstract
{
    /// <summary>
    /// Reads a file of a publication, e.g. its certificate, into a manifest result.
    /// </summary>
    interface IManifestReader
    {
        ManifestResult Read(Stream content, ManifestReaderParameters parameters);
    }
}
