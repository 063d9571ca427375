/*
 * Serializes account books with the S4450 scheme, using a tag map built once from the account book
 * type set on first access.
 */
namespace MIBEVIA.Serialization
{
    using global::Serialization.S4450;
    using MIBEVIA.Configuration;

    public class BlockSerializer : S4450SerializerBase
    {
        private static readonly Lazy<SerializationTagMap> _map = new Lazy<SerializationTagMap>(() =>
        {
            return new SerializationTagMap(new MIBEVIA_AccountBook_TypeSet());
        });

        public override SerializationTagMap Map => _map.Value;
    }
}
