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

        /// <summary>
        /// The URI as it may be shown or logged: without user information or query.
        /// </summary>
        public static string GetDisplayUrl(Uri uri)
        {
            return uri.GetComponents(UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.UriEscaped);
        }
    }
}
