using System.Globalization;
using System.Reflection;
using System.Text;
using Common;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Model;
using Security.Interfaces.Passwords;
using Security.P4363;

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
            // A null line gives no tokens.
            foreach (char c in line ?? string.Empty)
            {
                if (c == '"')
                {
                    // A quote may open or close inside a token, e.g. a"b c"d gives the one token
                    // ab cd; an unclosed quote runs to the end of the line.
                    quoted = !quoted;
                    // Starting a token here keeps "" as an empty token instead of dropping it.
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
            // Adds the last token, including one inside an unclosed quote.
            if (token != null)
            {
                tokens.Add(token.ToString());
            }
            return tokens;
        }

        /// <summary>
        /// Sets the public field or property named by each <c>Name=value</c>, the name in any
        /// case; a list member takes one more item each time. A name that is no member calls the
        /// method <c>With&lt;Name&gt;(string)</c> if there is one. The context finds
        /// repositories.
        /// </summary>
        public static void Bind(object target, IEnumerable<string> assignments, IInstructionContext context = null)
        {
            foreach (string assignment in assignments)
            {
                int split = assignment.IndexOf('=');
                // Split at the first '=', so the value may hold more '='; an empty name, as in =x,
                // is refused.
                if (split <= 0)
                {
                    throw new ArgumentException("E5305-04: " + assignment.Quote() + " was not of the form Name=value.");
                }
                string name = assignment.Substring(0, split);
                string value = assignment.Substring(split + 1);
                // If several members differ only in case, the first one found is used.
                MemberInfo member = target.GetType()
                    .GetMember(name, MemberTypes.Field | MemberTypes.Property, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                    .FirstOrDefault();
                Type type = (member as FieldInfo)?.FieldType ?? (member as PropertyInfo)?.PropertyType;
                // Only List<T> is appended to; other collection types go to Convert and are
                // refused there.
                if (type != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    object list = GetValue(member, target);
                    if (list == null)
                    {
                        // A null list is created and stored first, so the item has a list to go
                        // into.
                        SetValue(member, target, list = Activator.CreateInstance(type), name);
                    }
                    type.GetMethod("Add").Invoke(list, new[] { Convert(value, type.GetGenericArguments()[0], name, context) });
                }
                else if (type != null)
                {
                    SetValue(member, target, Convert(value, type, name, context), name);
                }
                else
                {
                    // Only a With method taking one string matches, e.g. Repository=x on a
                    // PublishInstruction calls WithRepository(string); its return value is
                    // ignored.
                    MethodInfo with = target.GetType().GetMethod("With" + name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase, new[] { typeof(string) })
                        ?? throw new ArgumentException("E5305-01: " + target.GetType().Name + " has no member " + name.Quote() + ".");
                    with.Invoke(target, new object[] { value });
                }
            }
        }

        private static object GetValue(MemberInfo member, object target)
        {
            return member is FieldInfo field ? field.GetValue(target) : ((PropertyInfo)member).GetValue(target);
        }

        private static void SetValue(MemberInfo member, object target, object value, string name)
        {
            switch (member)
            {
                case FieldInfo field:
                    field.SetValue(target, value);
                    break;
                // A read-only property is refused, not skipped.
                case PropertyInfo property when property.CanWrite:
                    property.SetValue(target, value);
                    break;
                default:
                    throw new ArgumentException("E5305-23: member " + name.Quote() + " cannot be set.");
            }
        }

        private static object Convert(string value, Type type, string name, IInstructionContext context)
        {
            if (type == typeof(string))
            {
                return value;
            }
            // bool.TryParse takes only true or false, in any case, not 1 or yes.
            if (type == typeof(bool) && bool.TryParse(value, out bool flag))
            {
                return flag;
            }
            if (type == typeof(int) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
            {
                return number;
            }
            if (type == typeof(long) && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long large))
            {
                return large;
            }
            // Names match in any case; Enum.TryParse also accepts a numeric string, even one
            // matching no name.
            if (type.IsEnum && Enum.TryParse(type, value, true, out object item))
            {
                return item;
            }
            if (type == typeof(PathSpecModel))
            {
                return new PathSpecModel(value);
            }
            if (type == typeof(IPasswordHandle))
            {
                return PasswordFactory.Parse(value);
            }
            // Without a context a repository member cannot be set and ends in E5305-06.
            if (type == typeof(IRepositoryLocator) && context != null)
            {
                return context.GetRepository(value, true);
            }
            // Reached only when parsing failed, so a bad value for a known type gets its own
            // message.
            if (type == typeof(bool) || type == typeof(int) || type == typeof(long) || type.IsEnum)
            {
                throw new ArgumentException("E5305-24: " + value.Quote() + " is no value for member " + name.Quote() + " of type " + type.Name + ".");
            }
            throw new ArgumentException("E5305-06: member " + name.Quote() + " of type " + type.Name + " cannot be set from text.");
        }
    }
}
