using System.Text.RegularExpressions;

namespace Common
{
    /// <summary>
    /// Forms of names: identifiers, e-mail names, host names, file names.
    /// </summary>
    public static class NameValidation
    {
        private static readonly Regex Identifier = new Regex(@"^[A-Za-z_][A-Za-z0-9_.\-]*$");

        private static readonly Regex EmailName = new Regex(@"^[^@\s/]+@[^@\s/]+\.[^@\s/]+$");

        public static bool ValidateIdentifier(string name)
        {
            return name != null && Identifier.IsMatch(name);
        }

        public static bool ValidateEmailName(string name)
        {
            return name != null && EmailName.IsMatch(name);
        }
    }
}
