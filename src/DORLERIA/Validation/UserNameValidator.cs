using Common;

namespace DORLERIA.Validation
{
    /// <summary>
    /// A user name is an identifier, an e-mail name or a built-in group name, <c>[identifier]</c>.
    /// </summary>
    public static class UserNameValidator
    {
        public static bool IsValidUserName(string name)
        {
            return NameValidation.ValidateIdentifier(name) || NameValidation.ValidateEmailName(name) || IsBuiltInGroupName(name);
        }

        public static bool IsBuiltInGroupName(string name)
        {
            return name != null && name.Length > 2 && name[0] == '[' && name[^1] == ']' && NameValidation.ValidateIdentifier(name.Substring(1, name.Length - 2));
        }
    }
}
