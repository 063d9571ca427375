using Common;

namespace DORLERIA.Validation
{
    /// <summary>
    /// A collection URI is an absolute URI, e.g. <c>cfs:collection:&lt;Base32&gt;</c>.
    /// </summary>
    public static class CollectionUriValidator
    {
        /// <summary>
        /// The URI in its normal text form; null gives null, anything not an absolute URI null or
        /// ArgumentException.
        /// </summary>
        public static string ValidateCollectionURI(string uri, bool throwOnFail)
        {
            return NormalizeCollectionURI(uri, throwOnFail)?.ToString();
        }

        public static Uri NormalizeCollectionURI(string uri, bool throwOnFail = false)
        {
            if (uri == null)
            {
                return null;
            }
            if (Uri.TryCreate(uri.Trim(), UriKind.Absolute, out Uri result))
            {
                return result;
            }
            if (throwOnFail)
            {
                throw new ArgumentException("E5323-01: collection URI " + uri.Quote() + " is not an absolute URI.");
            }
            return null;
        }

        public static bool IsValidCollectionURI(string uri, bool throwOnFail)
        {
            return NormalizeCollectionURI(uri, throwOnFail) != null;
        }
    }
}
