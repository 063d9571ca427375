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
        /// As GetDisplayUrl(Uri); text that is no absolute URI is given back as it is.
        /// </summary>
        public static string GetDisplayUrl(string uri)
        {
            return Uri.TryCreate(uri, UriKind.Absolute, out Uri parsed) ? GetDisplayUrl(parsed) : uri;
        }

        /// <summary>
        /// The relative part resolved against the base, as text.
        /// </summary>
        public static string Combine(string baseuri, string relative)
        {
            return new Uri(new Uri(baseuri), relative).ToString();
        }

        /// <summary>
        /// The URI with the parameters added to its query.
        /// </summary>
        public static Uri AddQueryParameters(this Uri uri, NameValueCollection parameters)
        {
            UriBuilder builder = new UriBuilder(uri);
            string query = parameters.EncodeQueryString();
            builder.Query = string.IsNullOrEmpty(builder.Query) ? query : builder.Query.TrimStart('?') + "&" + query;
            return builder.Uri;
        }

        /// <summary>
        /// <c>name=value</c> pairs joined by <c>&amp;</c>, each part escaped; a name with several
        /// values gives a pair for each.
        /// </summary>
        public static string EncodeQueryString(Dictionary<string, string> query)
        {
            NameValueCollection pairs = new NameValueCollection();
            foreach (KeyValuePair<string, string> pair in query)
            {
                pairs.Add(pair.Key, pair.Value);
            }
            return pairs.EncodeQueryString();
        }

        public static string EncodeQueryString(this NameValueCollection query)
        {
            return string.Join("&", query.AllKeys.SelectMany(k => (query.GetValues(k) ?? new string[0])
                .Select(v => Uri.EscapeDataString(k ?? string.Empty) + "=" + Uri.EscapeDataString(v ?? string.Empty))));
        }
    }
}
