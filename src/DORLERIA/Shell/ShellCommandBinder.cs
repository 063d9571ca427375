using System.Reflection;
using System.Text;
using Common;

namespace DORLERIA.Shell
{
    /// <summary>
    /// Reads the shell's syntax, <c>Word Name=value ...</c>, and sets each Name on an object: the
    /// settings of the program's start and the members of a command alike.
    /// </summary>
    public static class ShellCommandBinder
    {
        /// <summary>
        /// Blanks split the tokens, except inside double quotes, which are taken away.
        /// </summary>
        public static List<string> Tokenize(string line)
        {
            List<string> tokens = new List<string>();
            StringBuilder token = null;
            bool quoted = false;
            foreach (char c in line ?? string.Empty)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    token ??= new StringBuilder();
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (token != null)
                    {
                        tokens.Add(token.ToString());
                        token = null;
                    }
                }
                else
                {
                    (token ??= new StringBuilder()).Append(c);
                }
            }
            if (token != null)
            {
                tokens.Add(token.ToString());
            }
            return tokens;
        }

        /// <summary>
        /// Sets the public field or property named by each <c>Name=value</c>, the name in any
        /// case.
        /// </summary>
        public static void Bind(object target, IEnumerable<string> assignments)
        {
            foreach (string assignment in assignments)
            {
                int split = assignment.IndexOf('=');
                if (split <= 0)
                {
                    throw new ArgumentException("E5305-04: " + assignment.Quote() + " was not of the form Name=value.");
                }
                string name = assignment.Substring(0, split);
                string value = assignment.Substring(split + 1);
                MemberInfo member = target.GetType()
                    .GetMember(name, MemberTypes.Field | MemberTypes.Property, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                    .FirstOrDefault();
                switch (member)
                {
                    case FieldInfo field:
                        field.SetValue(target, Convert(value, field.FieldType, name));
                        break;
                    case PropertyInfo property when property.CanWrite:
                        property.SetValue(target, Convert(value, property.PropertyType, name));
                        break;
                    default:
                        throw new ArgumentException("E5305-01: " + target.GetType().Name + " has no member " + name.Quote() + ".");
                }
            }
        }

        private static object Convert(string value, Type type, string name)
        {
            if (type == typeof(string))
            {
                return value;
            }
            throw new ArgumentException("E5305-06: member " + name.Quote() + " of type " + type.Name + " cannot be set from text.");
        }
    }
}
