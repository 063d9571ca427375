/*
 * Serializes network messages with the S4450 scheme, building the tag map from the message type
 * set on first use. A single lazily created instance is shared through Instance, so callers can
 * use it without constructing their own.
 */
namespace MIBEVIA.Serialization
{
    using global::Serialization.S4450;
    using MIBEVIA.Configuration;

    /// <summary>
    /// Provides serialization for the <see cref="MIBEVIA_Message_TypeSet"/>.
    /// </summary>
    /// <inheritdoc/>
    public class MessageSerializer : S4450SerializerBase
    {
        private static readonly Lazy<SerializationTagMap> _map = new Lazy<SerializationTagMap>(ValidateSerializationMap);

        private static readonly Lazy<MessageSerializer> _instance = new Lazy<MessageSerializer>(() =>
        {
            return new MessageSerializer();
        });

        public override SerializationTagMap Map => _map.Value;

        public static MessageSerializer Instance => _instance.Value;

        /// <summary>
        /// Runs once, through the lazy map field, the first time Map is read on any instance.
        /// </summary>
        private static SerializationTagMap ValidateSerializationMap()
        {
            return new SerializationTagMap(new MIBEVIA_Message_TypeSet());
        }
    }
}
