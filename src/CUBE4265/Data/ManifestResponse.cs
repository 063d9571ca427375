namespace CUBE4265.Data
{
    /// <summary>
    /// Read from the success reply of CubeHttpClient.Manifest.
    /// </summary>
    public class ManifestResponse
    {
        public byte[] Content;
    }
}
