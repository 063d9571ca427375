using System.Text.RegularExpressions;
using Common;

namespace DORLERIA.Validation
{
    /// <summary>
    /// A user name is an identifier, an e-mail name or a built-in group name, <c>[identifier]</c>.
    /// The program's own user names qualify the first two with the Base32 key identifier,
    /// <c>&lt;common name&gt;/&lt;key identifier&gt;</c>.
    /// </summary>
    public static class UserNameValidator
    {
        private static readonly Regex KeyIdentifier = new Regex("^[A-Z2-7]+$");

        public static bool IsValidUserName(string name)
        {
            string[] parts = (name ?? string.Empty).Split('/');
            string common = parts.Length == 2 && KeyIdentifier.IsMatch(parts[1]) ? parts[0] : name;
            return NameValidation.ValidateIdentifier(common) || NameValidation.ValidateEmailName(common) || IsBuiltInGroupName(name);
        }

        public static bool IsBuiltInGroupName(string name)
        {
            return name != null && name.Length > 2 && name[0] == '[' && name[^1] == ']' && NameValidation.ValidateIdentifier(name.Substring(1, name.Length - 2));
        }
    }
}
