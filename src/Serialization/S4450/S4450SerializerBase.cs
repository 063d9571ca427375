using System.Text;
using Newtonsoft.Json;

namespace Serialization.S4450
{
    /// <summary>
    /// Serializes the types of the derived serializer's tag map, as JSON whose polymorphic values
    /// carry their tag; the root value always does, so it is read back as the type it was written.
    /// </summary>
    public abstract class S4450SerializerBase
    {
        private readonly Lazy<JsonSerializer> _serializer;

        public abstract SerializationTagMap Map { get; }

        protected S4450SerializerBase()
        {
            _serializer = new Lazy<JsonSerializer>(() => JsonSerializer.Create(new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                SerializationBinder = Map,
            }));
        }

        public void SerializeToStream(Stream stream, object value)
        {
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true))
            {
                // Declared as object, the root is written with its tag.
                _serializer.Value.Serialize(writer, value, typeof(object));
            }
        }

        public T DeserializeFromStream<T>(Stream stream)
        {
            using (var reader = new JsonTextReader(new StreamReader(stream, Encoding.UTF8, false, 1024, true)))
            {
                return (T)_serializer.Value.Deserialize(reader, typeof(object));
            }
        }

        public byte[] SerializeToArray(object value)
        {
            using (var stream = new MemoryStream())
            {
                SerializeToStream(stream, value);
                return stream.ToArray();
            }
        }

        public T DeserializeFromBuffer<T>(byte[] buffer)
        {
            using (var stream = new MemoryStream(buffer))
            {
                return DeserializeFromStream<T>(stream);
            }
        }
    }
}
