namespace Common
{
    /// <summary>
    /// Text forms for URIs.
    /// </summary>
    public static class UriConverter
    {
        /// <summary>
        /// URL-safe Base64, fit for a query value without escaping.
        /// </summary>
        public static string Base64Encode(byte[] data)
        {
            return data.Base64Encode();
        }
    }
}
