using System.Reflection;

namespace Common
{
    /// <summary>
    /// Fills the object factory: LoadAssemblies names the assemblies to search, Install registers
    /// the concrete class found there for each [ObjectFactory] interface.
    /// </summary>
    public static class ObjectFactorySetup
    {
        private static readonly List<Assembly> _assemblies = new List<Assembly>();

        /// <summary>
        /// Null stands for the program's own assembly and those it references.
        /// </summary>
        public static void LoadAssemblies(IEnumerable<Assembly> assemblies)
        {
            if (assemblies == null)
            {
                // GetEntryAssembly can be null, for example under an unmanaged host. This assembly
                // stands in for it then.
                Assembly entry = Assembly.GetEntryAssembly() ?? typeof(ObjectFactorySetup).Assembly;
                // This assembly is always searched, even when it is not referenced by the entry
                // assembly.
                List<Assembly> found = new List<Assembly> { entry, typeof(ObjectFactorySetup).Assembly };
                // Only direct references are loaded, not the references of those.
                foreach (AssemblyName name in entry.GetReferencedAssemblies())
                {
                    try
                    {
                        found.Add(Assembly.Load(name));
                    }
                    catch (Exception x)
                    {
                        // A reference that fails to load is logged and skipped, so setup goes on.
                        Log.Warning("W5305-03: assembly " + name.Name.Quote() + " was not loaded: " + x.Message);
                    }
                }
                assemblies = found;
            }
            lock (_assemblies)
            {
                // An assembly already listed is not added again, and the order of first loading is
                // kept.
                _assemblies.AddRange(assemblies.Where(a => !_assemblies.Contains(a)).Distinct());
            }
        }

        public static void Install()
        {
            Type[] types;
            lock (_assemblies)
            {
                // The types are gathered under the lock. Registering runs outside it.
                types = _assemblies.SelectMany(GetLoadableTypes).ToArray();
            }
            // Only interfaces that carry [ObjectFactory] themselves are registered.
            foreach (Type iface in types.Where(t => t.IsInterface && t.IsDefined(typeof(ObjectFactoryAttribute), false)))
            {
                // The first concrete class in assembly order wins. An interface with none is left
                // unregistered. Calling Install again registers it anew.
                Type implementation = types.FirstOrDefault(t => t.IsClass && !t.IsAbstract && iface.IsAssignableFrom(t));
                if (implementation != null)
                {
                    ObjectFactory.Register(iface, implementation);
                }
            }
        }

        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException x)
            {
                // A partly loadable assembly still gives the types that did load. The null entries
                // are the types that failed.
                return x.Types.Where(t => t != null);
            }
        }
    }
}
