using System.Collections.Specialized;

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

        /// <summary>
        /// <c>name=value</c> pairs joined by <c>&amp;</c>, each part escaped; a name with several
        /// values gives a pair for each.
        /// </summary>
        public static string EncodeQueryString(this NameValueCollection query)
        {
            return string.Join("&", query.AllKeys.SelectMany(k => (query.GetValues(k) ?? new string[0])
                .Select(v => Uri.EscapeDataString(k ?? string.Empty) + "=" + Uri.EscapeDataString(v ?? string.Empty))));
        }
    }
}
