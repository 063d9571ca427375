using System.Reflection;

namespace Common
{
    public static class TypeExtensions
    {
        /// <summary>
        /// The public instance fields of the type, inherited ones included: the data members of
        /// the repo's field-based data classes.
        /// </summary>
        public static IEnumerable<FieldInfo> GetDataMembers(this Type type)
        {
            return type.GetFields(BindingFlags.Public | BindingFlags.Instance);
        }

        /// <summary>
        /// Whether the type is switched on as a trace flag (ClassTrace).
        /// </summary>
        public static bool IsTraceEnabled(this Type type)
        {
            return ClassTrace.IsTraceEnabled(type);
        }

        public static FieldInfo GetDataMember(this Type type, string name)
        {
            return type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
        }
    }
}
