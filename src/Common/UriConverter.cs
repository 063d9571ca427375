namespace Common
{
    public static class UriConverter
    {
        /// <summary>
        /// The URI as it may be shown or logged: without user information or query.
        /// </summary>
        public static string GetDisplayUrl(Uri uri)
        {
            return uri.GetComponents(UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.UriEscaped);
        }
    }
}
