namespace Common
{
    public static class StringExtensions
    {
        /// <summary>
        /// The text in quotes for a message; null gives null unquoted.
        /// </summary>
        public static string Quote(this string text, QuoteFormat format = QuoteFormat.SingleQuoteEscapeDuplicate)
        {
            return text == null ? "null" : "'" + text.Replace("'", "''") + "'";
        }
    }
}
