using System.Collections.Specialized;

namespace Common
{
    /// <summary>
    /// Reads <c>name=value</c> pairs with the given separators, e.g. a subject name
    /// <c>CN=alice, O=org</c>; names and values are trimmed, a missing name reads as null.
    /// </summary>
    public class NameValueParser
    {
        private readonly char _assign;

        private readonly char _separator;

        public NameValueParser(char assign, char separator)
        {
            _assign = assign;
            _separator = separator;
        }

        public NameValueCollection Parse(string text)
        {
            NameValueCollection result = new NameValueCollection();
            foreach (string pair in (text ?? string.Empty).Split(_separator))
            {
                int split = pair.IndexOf(_assign);
                if (split > 0)
                {
                    result.Add(pair.Substring(0, split).Trim(), pair.Substring(split + 1).Trim());
                }
            }
            return result;
        }
    }
}
