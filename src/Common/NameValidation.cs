using System.Text.RegularExpressions;

namespace Common
{
    /// <summary>
    /// Forms of names: identifiers, e-mail names, host names, file names.
    /// </summary>
    public static class NameValidation
    {
        private static readonly Regex Identifier = new Regex(@"^[A-Za-z_][A-Za-z0-9_.\-]*$");

        private static readonly char[] InvalidFileNameCharacters = "/\\:*?\"<>|\0".ToCharArray();

        private static readonly Regex EmailName = new Regex(@"^[^@\s/]+@[^@\s/]+\.[^@\s/]+$");

        public static bool ValidateIdentifier(string name)
        {
            return name != null && Identifier.IsMatch(name);
        }

        public static bool ValidateEmailName(string name)
        {
            return name != null && EmailName.IsMatch(name);
        }

        public static bool ValidateHostName(string name)
        {
            return name != null && Uri.CheckHostName(name) == UriHostNameType.Dns;
        }

        /// <summary>
        /// A name that may stand as a file name: not empty, not . or .., and none of the characters
        /// a file system refuses.
        /// </summary>
        public static bool ValidateFileName(string name)
        {
            return !string.IsNullOrWhiteSpace(name) && name != "." && name != ".."
                && name.IndexOfAny(InvalidFileNameCharacters) < 0;
        }
    }
}
