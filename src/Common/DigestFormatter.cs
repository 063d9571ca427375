namespace Common
{
    /// <summary>
    /// Short display forms of a digest: its Base32 text cut to 20 or 7 characters.
    /// </summary>
    public static class DigestFormatter
    {
        public static string To20String(this byte[] digest)
        {
            return Cut(digest, 20);
        }

        /// <summary>
        /// The 20-character form of the text's SHA-256 (UTF-8).
        /// </summary>
        public static string To20String(this string text)
        {
            return text?.ToSHA256().To20String();
        }

        public static string To7String(this byte[] digest)
        {
            return Cut(digest, 7);
        }

        private static string Cut(byte[] digest, int length)
        {
            if (digest == null)
            {
                return null;
            }
            string text = Base32Encoding.GetString(digest);
            return text.Length <= length ? text : text.Substring(0, length);
        }
    }
}
