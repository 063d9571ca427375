using Common;
using Newtonsoft.Json.Serialization;

namespace Serialization.S4450
{
    /// <summary>
    /// The types a serializer may read and write, each under a tag (its type name). Bound into the
    /// JSON encoding, it names every polymorphic value by its tag and refuses types it does not list.
    /// </summary>
    public class SerializationTagMap : ISerializationBinder
    {
        private readonly Dictionary<string, Type> _types;

        public SerializationTagMap(ITypeSet typeset)
        {
            _types = typeset.GetTypes().Distinct().ToDictionary(t => t.Name);
        }

        public void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            assemblyName = null;
            typeName = _types.TryGetValue(serializedType.Name, out Type type) && type == serializedType
                ? serializedType.Name
                : throw new NotSupportedException("E5306-14: type [" + serializedType + "] is not in the serialization map.");
        }

        public Type BindToType(string assemblyName, string typeName)
        {
            return _types.TryGetValue(typeName, out Type type)
                ? type
                : throw new NotSupportedException("E5306-15: tag " + typeName.Quote() + " is not in the serialization map.");
        }
    }
}
