using System.Collections.Concurrent;

namespace Common
{
    /// <summary>
    /// The implementation registered for each [ObjectFactory] interface.
    /// </summary>
    public static class ObjectFactory
    {
        private static readonly ConcurrentDictionary<Type, Type> _types = new ConcurrentDictionary<Type, Type>();

        public static void Register(Type iface, Type implementation)
        {
            // A later registration for the same interface replaces the earlier one.
            _types[iface] = implementation;
        }

        public static Type TryGetInstanceType(Type iface)
        {
            // Null when no implementation is registered for the interface.
            return _types.TryGetValue(iface, out Type type) ? type : null;
        }
    }
}
