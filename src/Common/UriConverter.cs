using System.Collections.Specialized;

namespace Common
{
    public static class UriConverter
    {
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
