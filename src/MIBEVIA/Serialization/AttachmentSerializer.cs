/*
 * Serializes consensus attachments with the S4450 scheme, using a tag map built once from the
 * attachment type set and shared by all instances.
 */
namespace MIBEVIA.Serialization
{
    using global::Serialization.S4450;
    using MIBEVIA.Configuration;

    public class AttachmentSerializer : S4450SerializerBase
    {
        private static readonly Lazy<SerializationTagMap> _map = new Lazy<SerializationTagMap>(() =>
        {
            return new SerializationTagMap(new MIBEVIA_ConsensusAttachment_TypeSet());
        });

        public override SerializationTagMap Map => _map.Value;
    }
}
