namespace Common
{
    /// <summary>
    /// Finds a type from a name that may leave out its namespace.
    /// </summary>
    public static class PartialTypeResolver
    {
        /// <summary>
        /// An exact full name wins; else the one type whose name is the given one, or whose full
        /// name ends in "." and the given name.
        /// </summary>
        public static bool TryResolve(string name, IEnumerable<Type> types, out Type type)
        {
            Type[] candidates = types.ToArray();
            type = candidates.FirstOrDefault(t => t.FullName == name);
            if (type == null)
            {
                Type[] matches = candidates.Where(t => t.Name == name || (t.FullName != null && t.FullName.EndsWith("." + name, StringComparison.Ordinal))).ToArray();
                type = matches.Length == 1 ? matches[0] : null;
            }
            return type != null;
        }

        /// <summary>
        /// Null types stand for the program's own assembly.
        /// </summary>
        public static Type Resolve(this string name, IEnumerable<Type> types)
        {
            if (!TryResolve(name, types ?? typeof(PartialTypeResolver).Assembly.GetTypes(), out Type type))
            {
                throw new TypeLoadException("E5306-01: type " + name.Quote() + " was not found, or not only once.");
            }
            return type;
        }
    }
}
