using System.Buffers.Text;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace Common
{
    public static class StringExtensions
    {
        /// <summary>
        /// The text in quotes for a message; null gives null unquoted.
        /// </summary>
        public static string Quote(this string text, QuoteFormat format = QuoteFormat.SingleQuoteEscapeDuplicate)
        {
            // Inner quotes are doubled, so it's becomes 'it''s'. Null gives the word null without
            // quotes.
            return text == null ? "null" : "'" + text.Replace("'", "''") + "'";
        }

        /// <summary>
        /// The name in brackets, as SQL quotes an identifier: [a]]b].
        /// </summary>
        public static string SQLIDQuote(this string text)
        {
            // A null name gives [].
            return "[" + text?.Replace("]", "]]") + "]";
        }

        public static string Args(this string format, params object[] args)
        {
            return string.Format(format, args);
        }

        public static string TrimPrefix(this string text, string prefix)
        {
            // Ordinal and case-sensitive. At most one prefix is removed.
            return text.StartsWith(prefix, StringComparison.Ordinal) ? text.Substring(prefix.Length) : text;
        }

        public static string TrimSuffix(this string text, string suffix)
        {
            return text.EndsWith(suffix, StringComparison.Ordinal) ? text.Substring(0, text.Length - suffix.Length) : text;
        }

        public static string ToSeparatorList<T>(this IEnumerable<T> items, string separator = null)
        {
            // A null list gives an empty string. The separator defaults to ", ".
            return items == null ? string.Empty : string.Join(separator ?? ", ", items);
        }

        public static byte[] ToUTF8(this string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        public static byte[] ToSHA256(this string text)
        {
            // The 32-byte SHA-256 of the text's UTF-8 bytes.
            return SHA256.HashData(text.ToUTF8());
        }

        /// <summary>
        /// The inverse of Base64Encode: URL-safe Base64, padding optional.
        /// </summary>
        public static byte[] Base64Decode(this string text)
        {
            // Trailing '=' is dropped first, so padded and unpadded input both decode.
            return Base64Url.DecodeFromChars(text.TrimEnd('='));
        }

        public static NameValueCollection DecodeQueryString(this string query)
        {
            // A null query is read as empty.
            return HttpUtility.ParseQueryString(query ?? string.Empty);
        }
    }
}
