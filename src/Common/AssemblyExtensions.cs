using System.Reflection;

namespace Common
{
    public static class AssemblyExtensions
    {
        /// <summary>
        /// The embedded resource of that name, or the one whose name ends in <c>.name</c>; a
        /// missing resource throws.
        /// </summary>
        public static Stream GetResourceStream(this Assembly assembly, string name)
        {
            string found = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n == name || n.EndsWith("." + name, StringComparison.Ordinal));
            return (found == null ? null : assembly.GetManifestResourceStream(found))
                ?? throw new FileNotFoundException("E5321-01: resource " + name.Quote() + " was not found in " + assembly.GetName().Name + ".");
        }
    }
}
