namespace MIBEVIA.Data.Services
{
    /// <summary>
    /// The scheme's answer to a service registration, read by name from its XML.
    /// </summary>
    public enum ServiceDisposition
    {
        Unknown,
        Accepted,
    }
}
