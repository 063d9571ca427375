namespace CUBE4265.Data
{
    /// <summary>
    /// Posted as is to {Location}/manifest by CubeHttpClient.Manifest.
    /// </summary>
    public class ManifestRequest
    {
        public string Action;

        public string ContentType;

        public byte[] Content;
    }
}
